// A stand-in for the reader hardware: plate definition, measure-point selection, filter
// selection, MEA / DME / DIS. Values come from the plate data file, nothing is modelled.
namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Instrument;

    public partial class SimulatedReader
    {
        // MEA reply layouts (token 1 of a MEA line).
        private const int FormatPlain = (int)InstrumentCmdParser.MEAFormats.NoOptionalParametersPresent;
        private const int FormatEmission = (int)InstrumentCmdParser.MEAFormats.EmissionWaveLength;
        private const int FormatPolarisation = (int)InstrumentCmdParser.MEAFormats.Polarisation;
        private const int FormatDecay = (int)InstrumentCmdParser.MEAFormats.TFRDecay;
        private const int FormatDispensingEnd = (int)InstrumentCmdParser.MEAFormats.DispensingEnd;

        /// <summary>PLA values in force: the last PLA, or the default plate.</summary>
        private uint[] CurrentPlate => this.plate ?? this.defaultPlate;

        private uint Select(string[] a)
        {
            // "SEL 1 <hex>" starts a new mask, "SEL 0 <hex>" continues it (BoolArrayToHexMasks:
            // plate-wide point grid row by row, first point in the highest bit).
            Args(a, 2);
            var first = Flag(U(a[0]));
            if (a[1].Length == 0 || !a[1].All(Uri.IsHexDigit))
            {
                throw new Reject(ErrorBadParameter);
            }

            if (first)
            {
                this.selectMask.Clear();
            }
            else if (this.selectMask.Length == 0)
            {
                throw new Reject(ErrorBadParameter); // a continuation with nothing to continue
            }

            this.selectMask.Append(a[1].ToUpperInvariant());
            return StatusOk;
        }

        private uint SelectFilters(string[] a)
        {
            // Only the syntax is checked here: numbers, or one "start-stop" range. What the tokens
            // mean depends on the method in force at MEA time (see Channels).
            if (a.Length == 0 || a.Count(t => t.Contains("-")) > 1)
            {
                throw new Reject(ErrorBadParameter);
            }

            foreach (var t in a)
            {
                foreach (var part in t.Split('-'))
                {
                    U(part);
                }
            }

            this.filterSelection = a;
            return StatusOk;
        }

        private uint Dispense(string[] a, List<string> data)
        {
            // DIS dispenser volume -> one "DIS <dispenser> <refTime> <row> <column>" per selected point.
            Args(a, 2);
            var d = this.Installed(U(a[0]));
            U(a[1]);
            if (!this.IsPlateIn)
            {
                throw new Reject(ErrorPlateOut);
            }

            var points = this.SelectedPoints();
            uint wellInterval = Math.Max(1, this.measureParameters[3]);
            for (int i = 0; i < points.Count; i++)
            {
                data.Add(string.Format(Inv, "DIS {0} {1} {2} {3}", a[0], (uint)i * wellInterval, points[i].Item2, points[i].Item1));
            }

            return d.Primed == 0 && this.autoPrimeVolume == 0 ? WarningNotPrimed : StatusOk;
        }

        private uint DispenseMeasure(string[] a, List<string> data)
        {
            // DME (dispenser volume iteration)+ : a measurement that dispenses into each point before
            // measuring it in kinetic round <iteration> (1-based, as the driver sends DispenseStep.MeasurementIteration).
            if (a.Length == 0 || a.Length % 3 != 0)
            {
                throw new Reject(ErrorBadParameter);
            }

            var v = a.Select(U).ToArray();
            var doses = new List<uint[]>();
            for (int i = 0; i < v.Length; i += 3)
            {
                this.Installed(v[i]);
                doses.Add(new[] { v[i], v[i + 1], v[i + 2] });
            }

            var status = this.Measure(doses, data);
            return status == StatusOk && doses.Any(d => this.dispensers[d[0]].Primed == 0) && this.autoPrimeVolume == 0 ? WarningNotPrimed : status;
        }

        /// <summary>
        /// Carries out MEA (doses null) or DME. Per block of wells (SET 0 group size), per kinetic
        /// round (SET 0 kinetic count, at least one), per selected point row by row, per channel:
        /// one MEA line in the layout of the method. DME adds one "DME 5 dispenser refTime row column"
        /// per dose in the round it names, when dispensing ends: before the lines of the last point.
        /// </summary>
        private uint Measure(List<uint[]> doses, List<string> data)
        {
            if (!this.IsPlateIn)
            {
                throw new Reject(ErrorPlateOut);
            }

            this.NeedMethod();
            var points = this.SelectedPoints();
            var channels = this.Channels();
            if (points.Count == 0 || channels.Count == 0)
            {
                throw new Reject(ErrorNotReady);
            }

            var p = this.CurrentPlate;
            uint rounds = Math.Max(1, this.measureParameters[5]);
            uint kineticInterval = this.measureParameters[6], wellInterval = Math.Max(1, this.measureParameters[3]);
            float scaling = this.scalingFactors.TryGetValue(this.method, out var f) ? f : 1f;
            // SET 0 group size (the well loop): the wells, in the order of their first point, are
            // measured in blocks of that many, each block through every kinetic round before the next.
            var wells = points.Select(pt => Tuple.Create(pt.Item1 / p[6], pt.Item2 / p[7])).ToList();
            var distinctWells = wells.Distinct().ToList();
            int blockSize = this.measureParameters[0] == 0 ? distinctWells.Count : (int)this.measureParameters[0];
            for (int g = 0; g * blockSize < distinctWells.Count; g++)
            for (uint k = 0; k < rounds; k++)
            {
                for (int i = 0; i < points.Count; i++)
                {
                    if (distinctWells.IndexOf(wells[i]) / blockSize != g)
                    {
                        continue;
                    }

                    uint column = points[i].Item1, row = points[i].Item2;
                    // refTime is derived plainly from the SET 0 intervals (hundredths of a second), not timed.
                    uint refTime = (k * kineticInterval) + ((uint)i * wellInterval);
                    foreach (var dose in doses ?? new List<uint[]>())
                    {
                        if (dose[2] == k + 1 && i == points.Count - 1)
                        {
                            data.Add(string.Format(Inv, "DME {0} {1} {2} {3} {4}", FormatDispensingEnd, dose[0], refTime, row, column));
                        }
                    }

                    // The well under the point; a plate larger than the data file reuses it cyclically.
                    var rowValues = this.plateData[(row / p[7]) % this.plateData.Length];
                    double well = rowValues[(column / p[6]) % rowValues.Length];
                    foreach (var c in channels)
                    {
                        // The value is the well value times wavelength / 1000 (the well value itself
                        // when no wavelength applies), times the method's scaling factor (PAR 4),
                        // plus 1 % per kinetic round. No physics beyond that.
                        double value = (c.Wavelength == 0 ? well : well * c.Wavelength / 1000.0) * scaling * (1 + (0.01 * k));
                        var head = string.Format(Inv, "MEA {0} 0 {1:0.00000} {2} {3} {4} {5} {6}", c.Format, value, refTime, row, column, k, c.Field);
                        switch (c.Format)
                        {
                            case FormatPlain:
                                data.Add(head);
                                break;
                            case FormatEmission:
                                data.Add(head + " " + c.Emission);
                                break;
                            case FormatPolarisation:
                                data.Add(head + " " + c.Emission + " V 1.000");
                                data.Add(string.Format(Inv, "MEA {0} 0 {1:0.00000} {2} {3} {4} {5} {6} {7} H 1.000", c.Format, value * 0.5, refTime, row, column, k, c.Field, c.Emission));
                                break;
                            case FormatDecay:
                                data.Add(head + " " + c.Emission + " " + c.Decay);
                                break;
                        }
                    }
                }
            }

            return StatusOk;
        }

        /// <summary>Selected points (column, row) of the plate-wide point grid, row by row.</summary>
        private List<Tuple<uint, uint>> SelectedPoints()
        {
            var p = this.CurrentPlate;
            uint width = p[4] * p[6], height = p[5] * p[7];
            var mask = this.selectMask.ToString();
            if (mask.Length != (int)(((width * height) + 3) / 4))
            {
                throw new Reject(ErrorNotReady); // no selection, or one made for another plate
            }

            var points = new List<Tuple<uint, uint>>();
            for (uint i = 0; i < width * height; i++)
            {
                int digit = Convert.ToInt32(mask[(int)(i / 4)].ToString(), 16);
                if ((digit & (8 >> (int)(i % 4))) != 0)
                {
                    points.Add(Tuple.Create(i % width, i / width));
                }
            }

            return points;
        }

        /// <summary>
        /// Reads the FIL tokens for the method in force. Photometric and luminometric through the
        /// fluoro optics: wavelengths, or "start-stop step" (0 = no wavelength). Lumino module:
        /// filter positions defined by LFI, 0 = no filter (the MEA wavelength field carries the
        /// position). Fluorometric, TRF, AlphaScreen, polarisation, TRF decay: "ex em" pairs, or
        /// "start-stop em step" (excitation scan), or "ex start-stop step" (emission scan).
        /// </summary>
        private List<Channel> Channels()
        {
            var t = this.filterSelection;
            if (t == null)
            {
                throw new Reject(ErrorNotReady);
            }

            var channels = new List<Channel>();
            switch ((MeasureMethod)this.method)
            {
                case MeasureMethod.Photometric:
                case MeasureMethod.LuminometricUsingFluoroEmissionOptics:
                    var wavelengths = t.Length == 2 && t[0].Contains("-") ? Scan(t[0], t[1]) : t.Select(U).ToList();
                    channels.AddRange(wavelengths.Select(w => new Channel { Format = FormatPlain, Wavelength = CheckWavelength(w, true), Field = w }));
                    break;
                case MeasureMethod.LuminometricUsingLuminoOptics:
                    foreach (var position in t.Select(U))
                    {
                        if (position != 0 && !this.luminoFilters.ContainsKey(position))
                        {
                            throw new Reject(ErrorBadParameter); // filter position not defined by LFI
                        }

                        channels.Add(new Channel { Format = FormatPlain, Wavelength = position == 0 ? 0 : this.luminoFilters[position].Wavelength, Field = position });
                    }

                    break;
                case MeasureMethod.FluorometricAbovePlate:
                case MeasureMethod.FluorometricBelowPlate:
                case MeasureMethod.TRF_AbovePlate:
                case MeasureMethod.TRF_BelowPlate:
                case MeasureMethod.TRF_UsingLuminoOptics:
                case MeasureMethod.AlphaScreen:
                case MeasureMethod.Polarisation:
                case MeasureMethod.TRFDecay_AbovePlate:
                case MeasureMethod.TRFDecay_BelowPlate:
                case MeasureMethod.TRFDecay_UsingLuminoOptics:
                    var pairs = new List<Tuple<uint, uint>>();
                    if (t.Length == 3 && t[0].Contains("-"))
                    {
                        pairs.AddRange(Scan(t[0], t[2]).Select(ex => Tuple.Create(ex, U(t[1]))));
                    }
                    else if (t.Length == 3 && t[1].Contains("-"))
                    {
                        pairs.AddRange(Scan(t[1], t[2]).Select(em => Tuple.Create(U(t[0]), em)));
                    }
                    else if (t.Length % 2 == 0)
                    {
                        for (int i = 0; i < t.Length; i += 2)
                        {
                            pairs.Add(Tuple.Create(U(t[i]), U(t[i + 1])));
                        }
                    }
                    else
                    {
                        throw new Reject(ErrorBadParameter);
                    }

                    int format = this.method == (int)MeasureMethod.Polarisation ? FormatPolarisation
                        : this.method >= (int)MeasureMethod.TRFDecay_AbovePlate && this.method <= (int)MeasureMethod.TRFDecay_UsingLuminoOptics ? FormatDecay
                        : FormatEmission;
                    var decays = format == FormatDecay && this.trfDecay != null ? Steps(this.trfDecay[0], this.trfDecay[1], this.trfDecay[2]) : new List<uint> { 0 };
                    foreach (var pair in pairs)
                    {
                        foreach (var decay in decays)
                        {
                            channels.Add(new Channel { Format = format, Wavelength = CheckWavelength(pair.Item1, false), Field = pair.Item1, Emission = CheckWavelength(pair.Item2, false), Decay = decay });
                        }
                    }

                    break;
                default:
                    throw new Reject(ErrorNotReady); // a dispenser "method" measures nothing
            }

            return channels;
        }

        private static List<uint> Scan(string range, string step)
        {
            var ends = range.Split('-');
            return Steps(U(ends[0]), U(ends[1]), U(step));
        }

        private static List<uint> Steps(uint start, uint stop, uint step)
        {
            if (step == 0 || stop < start)
            {
                throw new Reject(ErrorBadParameter);
            }

            var list = new List<uint>();
            for (uint w = start; w <= stop; w += step)
            {
                list.Add(w);
            }

            return list;
        }

        private static uint CheckWavelength(uint wavelength, bool zeroAllowed)
        {
            // The optics cover 200..1000 nm.
            if ((wavelength == 0 && zeroAllowed) || (wavelength >= 200 && wavelength <= 1000))
            {
                return wavelength;
            }

            throw new Reject(ErrorBadParameter);
        }

        private sealed class Channel
        {
            public int Format;
            public uint Wavelength, Field, Emission, Decay;
        }
    }
}
