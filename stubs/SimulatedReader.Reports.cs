// A stand-in for the reader hardware: the REP reports. Each line is "REP <code> <values>" in the
// layout the matching InstrumentCmdParser.ParseReport* method reads; values come from the state
// and the settings. Dates are "dd.MM.yyyy HH:mm".
namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Brimerel.MIP.Reader.VarioskanFlash.Instrument;

    public partial class SimulatedReader
    {
        private static readonly DateTime FactoryDate = new DateTime(2024, 1, 15, 9, 30, 0);

        /// <summary>"REP" gives every report, "REP a b ..." the listed ones in that order.</summary>
        private uint Report(string[] a, List<string> data)
        {
            var codes = a.Length == 0
                ? Enum.GetValues(typeof(Reports)).Cast<int>().OrderBy(c => c).ToList()
                : a.Select(s => (int)U(s)).ToList();
            if (codes.Any(c => !Enum.IsDefined(typeof(Reports), c)))
            {
                throw new Reject(ErrorBadParameter);
            }

            foreach (var code in codes)
            {
                foreach (var values in this.ReportLines((Reports)code))
                {
                    data.Add(string.Format(Inv, "REP {0} {1}", code, values).TrimEnd());
                }
            }

            return StatusOk;
        }

        private IEnumerable<string> ReportLines(Reports report)
        {
            var installed = this.Methods.Select(m => (int)m).ToList();
            switch (report)
            {
                case Reports.InstrumentSerialNumber:
                    yield return this.instrumentSerial;
                    break;
                case Reports.CurrentDispenserParameters: // d slope start top aspirate cutoff syringe tipType tipPos pullback date
                    foreach (var kv in this.dispensers.OrderBy(k => k.Key))
                    {
                        var d = kv.Value;
                        yield return F("{0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10:dd.MM.yyyy HH:mm}", kv.Key, d.Slope, d.Start, d.Top, d.Aspirate, d.Cutoff, d.Syringe, d.TipType, d.TipPosition, d.Pullback, d.Changed);
                    }

                    break;
                case Reports.InstrumentName: // token 2 only, so spaces become '&' as in other instrument strings
                    yield return this.instrumentName.Replace(' ', '&');
                    break;
                case Reports.LANHardwareAddress:
                    yield return this.macAddress;
                    break;
                case Reports.ResultScalingFactors: // method factor date
                    foreach (var m in installed)
                    {
                        yield return F("{0} {1:0.0000} {2:dd.MM.yyyy HH:mm}", m, this.scalingFactors.TryGetValue(m, out var f) ? f : 1f, this.scalingDates.TryGetValue(m, out var t) ? t : FactoryDate);
                    }

                    break;
                case Reports.DefaultPMTvoltages: // method voltage date
                    foreach (var m in installed)
                    {
                        yield return F("{0} {1} {2:dd.MM.yyyy HH:mm}", m, this.defaultPmt.TryGetValue(m, out var v) ? v : 600u, FactoryDate);
                    }

                    break;
                case Reports.MechAndElectParamsDefaultPlateParams: // the ten PLA values (corners, distance, offset in hundredths) and date
                    yield return string.Join(" ", this.defaultPlate) + F(" {0:dd.MM.yyyy HH:mm}", this.defaultPlateChanged);
                    break;
                case Reports.TemperatureControlParameters: // element offset slopeStart slope (hundredths) date
                    for (int e = 0; e < 4; e++)
                    {
                        yield return F("{0} {1} {2} {3} {4:dd.MM.yyyy HH:mm}", e, 10 * e, 150, 98, FactoryDate);
                    }

                    break;
                case Reports.LuminometricUserFilters: // position wavelength bandwidth description date
                    if (this.settings.LuminoModuleInstalled)
                    {
                        foreach (var kv in this.luminoFilters)
                        {
                            yield return F("{0} {1} {2} {3} {4:dd.MM.yyyy HH:mm}", kv.Key, kv.Value.Wavelength, kv.Value.Bandwidth, kv.Value.Description, kv.Value.Created);
                        }
                    }

                    break;
                case Reports.MechAndElectParamsPlateMotors: // calX calY (x100000) alignX alignY 4 offsets, plate-out X Y (hundredths), lumino home X Y, date
                    yield return F("100012 99987 {0} {1} 12 -8 5 -3 0 0 {0} {1} {2:dd.MM.yyyy HH:mm}", this.luminoAlignment[0], this.luminoAlignment[1], this.luminoOffsetDate);
                    break;
                case Reports.MechAndElectParamsGratingControlsOffset:
                    yield return "120 -85 64 -12";
                    break;
                case Reports.MechAndElectParamsGratingControlsHomeReference: // (sign flag, value) x4; 1 keeps the sign
                    yield return "1 250 0 120 1 300 1 80";
                    break;
                case Reports.MechAndElectParamsGratingControlsConst:
                    yield return "1.2500 0.9800 1.0100 1.3300";
                    break;
                case Reports.RelativeFluorometricEmissionSpectralResponse: // curve wavelength response
                    for (int c = 0; c < 2; c++)
                    {
                        for (uint w = 300; w <= 800; w += 100)
                        {
                            yield return F("{0} {1} {2:0.000}", c, w, 1.0 - (Math.Abs(550.0 - w) / 1000.0) - (0.05 * c));
                        }
                    }

                    break;
                case Reports.PmtGainVsDacValue: // dac gain
                    for (uint dac = 0; dac <= 4000; dac += 1000)
                    {
                        yield return F("{0} {1:0.0000}", dac, 0.0001 * (1 + (dac / 1000)));
                    }

                    break;
                case Reports.ReferencePhotodiodeSpectral: // wavelength response (no parser)
                    for (uint w = 200; w <= 1000; w += 200)
                    {
                        yield return F("{0} {1:0.000}", w, w / 1000.0);
                    }

                    break;
                case Reports.AvailableMeasurementMethods:
                    yield return string.Join(" ", installed);
                    break;
                case Reports.MeasurementParamsADConverter: // gain 1, 10, 100 factors, background noise
                    yield return "1.0000 10.0120 100.1500 0.0021";
                    break;
                case Reports.GratingPositionCalibrationCurves: // curve position value
                    for (int c = 0; c < 8; c++)
                    {
                        for (int pos = -1000; pos <= 1000; pos += 1000)
                        {
                            yield return F("{0} {1} {2:0.00}", c, pos, 400 + (pos / 10.0) + (10 * c));
                        }
                    }

                    break;
                case Reports.ActualMotorPosSteps:
                    yield return string.Join(" ", this.steppers);
                    break;
                case Reports.StartupStatus: // item 0: tick count; items 1..30: 0 ok, 1 warning, 2 failure
                    yield return F("0 {0}", (ulong)Environment.TickCount64);
                    for (int item = 1; item <= 30; item++)
                    {
                        var lumino = item == 24 || item == 25 || item == 30;
                        if ((lumino && !this.settings.LuminoModuleInstalled) || (item == 26 && this.dispensers.Count == 0))
                        {
                            continue; // a module that is absent is not checked
                        }

                        yield return F("{0} 0", item);
                    }

                    break;
                case Reports.MeasurementParamsFactoryCalibrationData: // pmt405 pmt695 date
                    yield return F("612 655 {0:dd.MM.yyyy HH:mm}", FactoryDate);
                    break;
                case Reports.MechAndElectParamsTemperatureADOffsetsAndLimits:
                    yield return "12 -7";
                    break;
                case Reports.FlashLampRelativeIntensity:
                    yield return "97";
                    break;
                case Reports.PMTLinearityCorrection: // (no parser)
                    yield return "0 1.000";
                    break;
                case Reports.MeasurementParamsBandwidthSelection: // tokens 2, 4, 6 are read: excitation, emission normal, emission narrow
                    yield return F("{0} 0 {1} 0 {2} 0", this.bandwidth[0] == 1 ? 12 : 5, 12, 5);
                    break;
                case Reports.ExpandedDynamicRangeVoltages: // low, medium low, medium high, high
                    yield return "450 550 650 750";
                    break;
                case Reports.PrimedDispensers:
                    yield return string.Join(" ", this.dispensers.Where(kv => kv.Value.Primed > 0).Select(kv => kv.Key).OrderBy(k => k));
                    break;
                case Reports.RelativeExcitationSpectrumCurves: // curve wavelength value
                case Reports.LampOutputPowerLevelCurves: // type wavelength power (whole number)
                    for (int c = 0; c < 4; c++)
                    {
                        for (uint w = 300; w <= 700; w += 200)
                        {
                            yield return report == Reports.LampOutputPowerLevelCurves ? F("{0} {1} {2}", c, w, 1000 + w - (50 * c)) : F("{0} {1} {2:0.000}", c, w, w / 700.0);
                        }
                    }

                    break;
                case Reports.LuminoModuleReport: // low medium high refLed home [date, only once calibrated]
                    if (this.settings.LuminoModuleInstalled)
                    {
                        yield return F("500 600 700 25 {0}", this.luminoAlignment[0]) + (this.luminoCalibrationDate.HasValue ? F(" {0:dd.MM.yyyy HH:mm}", this.luminoCalibrationDate.Value) : string.Empty);
                    }

                    break;
                case Reports.MeasurementParamsADConverterSDmV: // type noise offset, per MeasurementParamsADConverterSDmV
                    for (int type = 0; type < 8; type++)
                    {
                        yield return F("{0} {1:0.000} {2:0.000}", type, 0.1 + (0.01 * type), 1.5 - (0.1 * type));
                    }

                    break;
                case Reports.CurrentMeasureSettings: // method pmt autoCal spectralCorrection darkMode
                    yield return F("{0} {1} {2} {3} {4}", this.method, this.pmtVoltage, this.autoCalibration ? 1 : 0, this.spectralCorrection ? 1 : 0, this.darkLevelInterpolation);
                    break;
                case Reports.LastSuccessFactoryCalibrationPhase: // (no parser)
                    yield return "0";
                    break;
                case Reports.SubModuleInformation: // module present (no parser)
                    yield return F("0 {0}", 1);
                    yield return F("1 {0}", this.settings.LuminoModuleInstalled ? 1 : 0);
                    break;
                case Reports.FlashDarkCorrections: // (no parser)
                    yield return "0 0";
                    break;
                case Reports.AlphaScreenLEDCurrent: // (no parser)
                    yield return "0";
                    break;
                case Reports.LastEightADConversions: // (no parser)
                    yield return "100 101 99 100 102 98 100 101";
                    break;
                case Reports.DetectedConfiguration: // lumino module flag, then the installed dispensers (no parser)
                    yield return (this.settings.LuminoModuleInstalled ? "1 " : "0 ") + string.Join(" ", this.dispensers.Keys.OrderBy(k => k));
                    break;
                case Reports.GasControlParameters: // (no parser)
                    yield return "0";
                    break;
            }
        }

        private static string F(string format, params object[] args) => string.Format(Inv, format, args);
    }
}
