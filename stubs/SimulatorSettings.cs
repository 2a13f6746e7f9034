// A stand-in for the reader hardware: what the simulated reader is built with (name, serial,
// firmware, installed modules and dispensers, the plate data file). Defaults live in code.
namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Brimerel.MIP.Platform.Domain;

    /// <summary>
    /// The make-up of the simulated reader. Every property has a default, so
    /// <c>new SimulatorSettings()</c> describes a complete instrument.
    /// </summary>
    public class SimulatorSettings
    {
        public const string DefaultPlateDataFileName = "plate-data.txt";

        /// <summary>Name in the VER reply and REP 2. One word keeps REP 2 (which reads token 2 only) whole.</summary>
        public string InstrumentName { get; set; } = "VarioskanFlash";

        /// <summary>Serial in the VER reply and REP 0. Must not look like a version (no "a.b.c").</summary>
        public string SerialNumber { get; set; } = "3001-1234";

        /// <summary>Firmware version "major.minor.build", the form ParseResponseGetVersion needs.</summary>
        public string FirmwareVersion { get; set; } = "4.1.2";

        /// <summary>Methods the reader reports in REP 20 and accepts in SET 2 / SET 3, in this order; without the lumino module, less those using its optics.</summary>
        public List<MeasureMethod> MeasureMethods { get; set; } = new List<MeasureMethod>
        {
            MeasureMethod.Photometric,
            MeasureMethod.FluorometricAbovePlate,
            MeasureMethod.FluorometricBelowPlate,
            MeasureMethod.LuminometricUsingFluoroEmissionOptics,
            MeasureMethod.LuminometricUsingLuminoOptics,
            MeasureMethod.TRF_AbovePlate,
            MeasureMethod.TRF_BelowPlate,
        };

        /// <summary>Lumino module present: REA D205, LCA, LXY, LFI, REP 8, REP 37 and the methods using its optics depend on it.</summary>
        public bool LuminoModuleInstalled { get; set; } = true;

        /// <summary>Serial of the lumino module, given by "GET InstalledLumiSens" while the module is installed.</summary>
        public string LuminoSerialNumber { get; set; } = "L1234-56";

        /// <summary>Dispenser numbers that are installed. Any other number is answered with an error.</summary>
        public List<uint> Dispensers { get; set; } = new List<uint> { 1, 2 };

        /// <summary>Code the TRA command reports (0: no plate adapter).</summary>
        public uint PlateTrayCode { get; set; } = 0;

        /// <summary>Room temperature in tenths of a degree: the plate's temperature while the heater is off.</summary>
        public int RoomTemperature { get; set; } = 250;

        /// <summary>Whether a plate lies on the carrier (first value of the PIN reply).</summary>
        public bool PlatePresent { get; set; } = true;

        /// <summary>Whether waste wells are inserted (second value of the PIN reply).</summary>
        public bool WasteWellsInserted { get; set; }

        /// <summary>
        /// File with one value per well: one plate row per line, values separated by white space,
        /// '#' starts a comment line. Defaults to plate-data.txt beside this assembly.
        /// </summary>
        public string PlateDataFile { get; set; } = Path.Combine(AppContext.BaseDirectory, DefaultPlateDataFileName);

        /// <summary>
        /// Reads the plate data file into [row][column]. Throws when it is missing, empty or holds
        /// something that is not a number.
        /// </summary>
        public double[][] ReadPlateData()
        {
            if (!File.Exists(this.PlateDataFile))
            {
                throw new FileNotFoundException("Simulated reader: plate data file not found", this.PlateDataFile);
            }

            var rows = File.ReadAllLines(this.PlateDataFile)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                              .Select(v => double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray())
                .Where(r => r.Length > 0)
                .ToArray();
            if (rows.Length == 0)
            {
                throw new InvalidDataException("Simulated reader: plate data file has no values: " + this.PlateDataFile);
            }

            return rows;
        }
    }
}
