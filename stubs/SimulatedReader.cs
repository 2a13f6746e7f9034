// A stand-in for the reader hardware: a plain simulator of the microplate reader's text command
// line. It keeps the state the commands set and answers in the reply shapes InstrumentCmdParser
// reads. No timing model and no physics: replies come back at once, values come from a file.
namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Instrument;
    using Motor = Brimerel.MIP.Reader.VarioskanFlash.Instrument.InstrumentCmdParser.ActualMotorPosSteps;
    using NonVolatileParameters = Brimerel.MIP.Reader.VarioskanFlash.Instrument.InstrumentCmdParser.NonVolatileParameters;
    using VolatileParameters = Brimerel.MIP.Reader.VarioskanFlash.Instrument.InstrumentCmdParser.VolatileParameters;

    /// <summary>
    /// The simulated reader. <see cref="Send"/> takes one command line, carries it out and raises
    /// <see cref="DataReceived"/> once, before it returns, with the whole reply: the echo line (the
    /// bare command code), the data lines, then "&lt;code&gt; END &lt;status&gt;", each ending in
    /// CR LF. Status 0 is success, 1..99 an error, 100 and up a warning.
    /// </summary>
    public partial class SimulatedReader : IInstrumentCommunication
    {
        // Status codes this reader answers with (the parser only fixes the ranges), from the
        // code table of ErrorProvider, which gives their messages.
        public const uint StatusOk = 0;
        public const uint ErrorUnknownCommand = 1;      // unknown code (the parser itself cannot read such a reply)
        public const uint ErrorBadParameter = 2;        // malformed line, missing or out-of-range value
        public const uint ErrorPlateOut = 11;           // the command needs the plate in
        public const uint ErrorPlateAlreadyIn = 4;      // PIN while the plate is in (not allowed in this state)
        public const uint ErrorPlateAlreadyOut = 12;    // POU while the plate is out
        public const uint ErrorNoSuchDispenser = 20;    // dispenser not installed
        public const uint ErrorNotReady = 4;            // measurement not set up: method, wavelengths, points
        public const uint ErrorMethodNotInstalled = 2;  // SET 2 / SET 3 with a method not in the settings
        public const uint ErrorNoLuminoModule = 32;     // lumino command without the module (CommandMapper uses 32 for the same case)
        public const uint WarningNotPrimed = 103;       // dispensing from a dispenser that was not primed

        private const string CrLf = "\r\n";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly object sync = new object();
        private readonly SimulatorSettings settings;
        private readonly double[][] plateData;
        private readonly Dictionary<string, uint> forcedStatus = new Dictionary<string, uint>();

        // State the commands set.
        private TimeSpan clockOffset = TimeSpan.Zero;
        private int method;                                   // SET 2; 0 = none selected
        private bool autoCalibration;                         // SET 3
        private List<int> autoCalibrationMethods = new List<int>();
        private bool statusReporting;                         // SET 4
        private bool plateSensing = true;                     // SET 5
        private uint autoPrimeVolume, autoPrimeLimit;         // SET 6
        private uint[] measureParameters = { 1, 1, 0, 0, 0, 1, 0, 10, 0 }; // SET 0: group, movement, lag, well int., filter int., kinetic count, kinetic int., sampling, group int.
        private uint[] plateMove = { 4, 100, 0 };             // SET 1: acceleration, speed, settle delay
        private List<uint> trfTimings = new List<uint>();     // SET 8 pairs
        private bool expandedDynamicRange;                    // SET 9
        private uint[] trfDecay;                              // SET 10: start, stop, step, integration
        private uint darkLevelInterpolation;                  // SET 11
        private bool spectralCorrection;                      // SET 12
        private uint pmtVoltage;                              // PMT
        private uint[] bandwidth = { 1, 1 };                  // BWS: excitation, emission (1 normal, 2 narrow)
        private uint[] plate;                                 // PLA: 10 values; null = default plate
        private uint[] defaultPlate = { 1438, 1124, 11338, 7424, 12, 8, 1, 1, 0, 0 };
        private DateTime defaultPlateChanged = new DateTime(2024, 1, 15, 9, 30, 0);
        private readonly StringBuilder selectMask = new StringBuilder(); // SEL, hex digits
        private string[] filterSelection;                     // FIL tokens after the code
        private readonly Dictionary<uint, Dispenser> dispensers = new Dictionary<uint, Dispenser>();
        private readonly SortedDictionary<uint, LuminoFilter> luminoFilters = new SortedDictionary<uint, LuminoFilter>();
        private DateTime? luminoCalibrationDate;
        private int[] luminoAlignment = { 0, 0 };
        private DateTime luminoOffsetDate = new DateTime(2024, 1, 15, 9, 30, 0);
        private readonly Dictionary<string, string> userParameters = new Dictionary<string, string>();
        private readonly Dictionary<int, float> scalingFactors = new Dictionary<int, float>();
        private readonly Dictionary<int, DateTime> scalingDates = new Dictionary<int, DateTime>();
        private readonly Dictionary<int, uint> defaultPmt = new Dictionary<int, uint>();
        private int incubatorSetPoint;                        // TEM, tenths of a degree; 0 = heater off
        private uint temperatureInterval;                     // TEM monitoring interval, hundredths of a second
        private readonly Dictionary<uint, uint> timers = new Dictionary<uint, uint>(); // WAI timer -> time
        private uint[] shake;                                 // SHA values while shaking, null when still
        private readonly int[] steppers = new int[13];        // POS, reported by REP 23 (ActualMotorPosSteps order)
        private string instrumentSerial, instrumentName, macAddress = "00-0B-DD-12-34-56";
        private uint pendingError;                            // last error status not yet acknowledged (EAK)
        private readonly List<Tuple<uint, DateTime, string>> errorLog = new List<Tuple<uint, DateTime, string>>();

        public SimulatedReader(SimulatorSettings settings = null)
        {
            this.settings = settings ?? new SimulatorSettings();
            this.plateData = this.settings.ReadPlateData();
            this.instrumentSerial = this.settings.SerialNumber;
            this.instrumentName = this.settings.InstrumentName;
            foreach (var d in this.settings.Dispensers.Distinct())
            {
                this.dispensers[d] = new Dispenser();
            }

            if (this.settings.LuminoModuleInstalled && !string.IsNullOrEmpty(this.settings.LuminoSerialNumber))
            {
                this.userParameters["InstalledLumiSens"] = this.settings.LuminoSerialNumber;
            }
        }

        /// <summary>Raised once per command with the whole reply text (lines end in CR LF).</summary>
        public event Action<string> DataReceived;

        /// <summary>While true, Send records the command and answers nothing (handshake timeout tests).</summary>
        public bool Silent { get; set; }

        /// <summary>Every command line received, without its line end, in order.</summary>
        public List<string> Sent { get; } = new List<string>();

        public SimulatorSettings Settings => this.settings;

        public bool IsPlateIn { get; private set; }

        /// <summary>Method selected by SET 2, null before any.</summary>
        public MeasureMethod? CurrentMethod => this.method == 0 ? (MeasureMethod?)null : (MeasureMethod)this.method;

        /// <summary>Incubator set point from TEM, tenths of a degree (0 = off).</summary>
        public int IncubatorSetPoint => this.incubatorSetPoint;

        public bool IsShaking => this.shake != null;

        public uint AutoPrimeVolume => this.autoPrimeVolume;

        public IReadOnlyDictionary<string, string> UserParameters => this.userParameters;

        /// <summary>Primed volume of a dispenser (0 when empty or not installed).</summary>
        public uint PrimedVolume(uint dispenser) => this.dispensers.TryGetValue(dispenser, out var d) ? d.Primed : 0;

        /// <summary>Makes the next reply to <paramref name="code"/> end with this status. An error status (1..99) leaves the command undone.</summary>
        public void FailNext(string code, uint status)
        {
            lock (this.sync)
            {
                this.forcedStatus[code] = status;
            }
        }

        public void Send(string command)
        {
            string reply;
            lock (this.sync)
            {
                var line = (command ?? string.Empty).TrimEnd('\r', '\n');
                this.Sent.Add(line);
                if (this.Silent)
                {
                    return;
                }

                reply = this.Execute(line);
            }

            if (reply != null)
            {
                this.DataReceived?.Invoke(reply);
            }
        }

        private DateTime Now => DateTime.Now + this.clockOffset;

        /// <summary>The settings' methods, less those that need the lumino module when it is not installed.</summary>
        private IEnumerable<MeasureMethod> Methods => this.settings.MeasureMethods.Where(m => this.settings.LuminoModuleInstalled || !m.ToString().EndsWith("UsingLuminoOptics", StringComparison.Ordinal));

        private string Execute(string line)
        {
            var text = line.Trim();
            if (text.Length == 0)
            {
                return null; // a blank line is no command; the reader ignores it
            }

            var tokens = text.Split(' ');
            var code = tokens[0];
            var args = tokens.Skip(1).ToArray();
            var data = new List<string>();
            uint status;
            if (this.forcedStatus.TryGetValue(code, out var forced) && forced > 0 && forced < 100)
            {
                this.forcedStatus.Remove(code);
                status = forced;
            }
            else
            {
                try
                {
                    status = this.Run(code, args, text, data);
                }
                catch (Reject r)
                {
                    status = r.Status;
                    data.Clear();
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    status = ErrorBadParameter;
                    data.Clear();
                }

                if (this.forcedStatus.TryGetValue(code, out forced))
                {
                    this.forcedStatus.Remove(code);
                    status = forced;
                }
            }

            if (status != StatusOk && code != "CHK")
            {
                this.errorLog.Add(Tuple.Create(status, this.Now, code));
                if (status < 100)
                {
                    this.pendingError = status;
                }
            }

            var sb = new StringBuilder();
            sb.Append(code).Append(CrLf);
            foreach (var d in data)
            {
                sb.Append(d).Append(CrLf);
            }

            sb.Append(code).Append(" END ").Append(status.ToString(Inv)).Append(CrLf);
            return sb.ToString();
        }

        private uint Run(string code, string[] a, string line, List<string> data)
        {
            switch (code)
            {
                case "VER":
                    Args(a, 0);
                    data.Add(string.Format("VER {0} {1} {2}", this.instrumentName, this.settings.FirmwareVersion, this.instrumentSerial).TrimEnd());
                    return StatusOk;
                case "EAK":
                    Args(a, 0);
                    this.pendingError = 0;
                    return StatusOk;
                case "CHK":
                    Args(a, 0);
                    return this.pendingError;
                case "TIM":
                    Args(a, 2);
                    this.clockOffset = DateTime.ParseExact(a[0] + " " + a[1], "dd.MM.yyyy HH:mm:ss", Inv) - DateTime.Now;
                    return StatusOk;
                case "WAI":
                    return this.Wait(a);
                case "REP":
                    return this.Report(a, data);
                case "GET":
                    return this.GetParameters(a, data);
                case "PUT":
                    return this.PutParameter(line);
                case "PAR":
                    return this.SetNonVolatile(a, line);
                case "SET":
                    return this.SetVolatile(a);
                case "TEM":
                    return this.Temperature(a, data);
                case "PIN":
                    Args(a, 0);
                    if (this.IsPlateIn)
                    {
                        throw new Reject(ErrorPlateAlreadyIn);
                    }

                    this.IsPlateIn = true;
                    this.steppers[(int)Motor.XMotor] = this.steppers[(int)Motor.YMotor] = 0;
                    data.Add(string.Format("PIN {0} {1}", this.settings.PlatePresent || !this.plateSensing ? 1 : 0, this.settings.WasteWellsInserted ? 1 : 0));
                    return StatusOk;
                case "POU":
                    Args(a, 0);
                    if (!this.IsPlateIn)
                    {
                        throw new Reject(ErrorPlateAlreadyOut);
                    }

                    this.IsPlateIn = false;
                    this.shake = null;
                    this.steppers[(int)Motor.XMotor] = -2500;
                    this.steppers[(int)Motor.YMotor] = 0;
                    return StatusOk;
                case "SHA":
                    return this.Shake(a);
                case "CAL":
                    Args(a, 0);
                    if (this.method == 0)
                    {
                        throw new Reject(ErrorNotReady);
                    }

                    data.Add(string.Format(Inv, "CAL {0:0.0000} 0 {1}", 1.0, this.method));
                    return StatusOk;
                case "BWS":
                    Args(a, 2);
                    this.bandwidth = new[] { Range(U(a[0]), 1, 2), Range(U(a[1]), 1, 2) };
                    return StatusOk;
                case "PMT":
                    Args(a, 1);
                    this.pmtVoltage = U(a[0]);
                    return StatusOk;
                case "PLA":
                    Args(a, 10);
                    var p = a.Select(U).ToArray();
                    if (p[4] == 0 || p[5] == 0 || p[6] == 0 || p[7] == 0)
                    {
                        throw new Reject(ErrorBadParameter);
                    }

                    this.plate = p;
                    this.selectMask.Clear(); // a new plate drops the old selection
                    return StatusOk;
                case "SEL":
                    return this.Select(a);
                case "FIL":
                    return this.SelectFilters(a);
                case "MEA":
                    Args(a, 0);
                    return this.Measure(null, data);
                case "DME":
                    return this.DispenseMeasure(a, data);
                case "DIS":
                    return this.Dispense(a, data);
                case "PRI":
                    Args(a, 2);
                    this.Installed(U(a[0])).Primed += U(a[1]);
                    return StatusOk;
                case "EMP":
                    Args(a, 2);
                    var emptied = this.Installed(U(a[0]));
                    var volume = U(a[1]);
                    emptied.Primed = volume == 0 || volume >= emptied.Primed ? 0 : emptied.Primed - volume;
                    return StatusOk;
                case "WSH":
                    Args(a, 3);
                    this.Installed(U(a[0]));
                    Range(U(a[1]), 1, 99);
                    U(a[2]);
                    return StatusOk;
                case "ABO":
                    if (a.Length > 1)
                    {
                        throw new Reject(ErrorBadParameter);
                    }

                    if (a.Length == 1)
                    {
                        this.Installed(U(a[0]));
                    }

                    return StatusOk;
                case "SRE":
                    Args(a, 0);
                    data.Add("SRE " + (int)InstrumentStatusReport.Idle);
                    return StatusOk;
                case "TRA":
                    Args(a, 0);
                    data.Add("TRA " + this.settings.PlateTrayCode.ToString(Inv));
                    return StatusOk;
                case "LCA":
                    Args(a, 0);
                    this.NeedLumino();
                    data.Add("LCA Calibrating lumino module " + this.LuminoSerial());
                    this.luminoCalibrationDate = this.Now;
                    data.Add("LCA Calibration done " + this.luminoCalibrationDate.Value.ToString("dd.MM.yyyy HH:mm", Inv));
                    return StatusOk;
                case "LXY":
                    Args(a, 2);
                    this.NeedLumino();
                    this.luminoAlignment = new[] { (int)Convert.ToInt16(a[0], Inv), (int)Convert.ToInt16(a[1], Inv) };
                    this.luminoOffsetDate = this.Now;
                    data.Add(string.Format(Inv, "LXY Aligned X {0} Y {1}", this.luminoAlignment[0], this.luminoAlignment[1]));
                    return StatusOk;
                case "LOG":
                    Args(a, 0);
                    for (int i = 0; i < this.errorLog.Count; i++)
                    {
                        var e = this.errorLog[i];
                        data.Add(string.Format(Inv, "LOG {0} {1:dd.MM.yyyy HH:mm} {2} {3}", e.Item1, e.Item2, e.Item3, i + 1));
                    }

                    return StatusOk;
                case "LFI":
                    return this.DefineFilter(a);
                case "POS":
                    Args(a, 2);
                    this.steppers[Range(U(a[0]), 0, (uint)this.steppers.Length - 1)] = (int)Convert.ToInt16(a[1], Inv);
                    return StatusOk;
                case "REA":
                    return this.ReadData(a, data);
                default:
                    throw new Reject(ErrorUnknownCommand);
            }
        }

        private uint Wait(string[] a)
        {
            if (a.Length == 2)
            {
                this.timers[U(a[0])] = U(a[1]); // start: WAI timer time (hundredths of a second)
                return StatusOk;
            }

            Args(a, 1);
            // No timing model: waiting on a started timer ends at once; a timer never started is an error.
            if (!this.timers.Remove(U(a[0])))
            {
                throw new Reject(ErrorBadParameter);
            }

            return StatusOk;
        }

        private uint GetParameters(string[] a, List<string> data)
        {
            // "GET" lists every user parameter, "GET k1 k2" the named ones; an unknown key gives no line.
            var keys = a.Length == 0 ? this.userParameters.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList() : a.ToList();
            foreach (var k in keys)
            {
                if (k.Length == 0)
                {
                    throw new Reject(ErrorBadParameter);
                }

                if (this.userParameters.TryGetValue(k, out var v))
                {
                    data.Add("GET " + k + "=" + v);
                }
            }

            return StatusOk;
        }

        private uint PutParameter(string line)
        {
            // "PUT key=value" stores, "PUT key=" deletes.
            var body = line.Length > 4 ? line.Substring(4) : string.Empty;
            var parts = body.Split('=');
            if (!line.StartsWith("PUT ") || parts.Length != 2 || parts[0].Length == 0 || parts[0].Contains(" "))
            {
                throw new Reject(ErrorBadParameter);
            }

            if (parts[1].Length == 0)
            {
                this.userParameters.Remove(parts[0]);
            }
            else
            {
                this.userParameters[parts[0]] = parts[1];
            }

            return StatusOk;
        }

        private uint SetNonVolatile(string[] a, string line)
        {
            if (a.Length < 1)
            {
                throw new Reject(ErrorBadParameter);
            }

            var rest = a.Skip(1).ToArray();
            switch ((NonVolatileParameters)U(a[0]))
            {
                case NonVolatileParameters.InstrumentSerialNumber:
                    Args(rest, 1);
                    this.instrumentSerial = rest[0];
                    break;
                case NonVolatileParameters.DefaultDispenserParameters: // d slope start top aspirate cutoff syringe tipType tipPos [pullback]; 0 = not set, keep
                    if (rest.Length != 9 && rest.Length != 10)
                    {
                        throw new Reject(ErrorBadParameter);
                    }

                    var v = rest.Select(U).ToArray();
                    var d = this.Installed(v[0]);
                    if (v[6] != 0 && !new uint[] { 50, 100, 250, 500, 1000, 2500, 5000 }.Contains(v[6]))
                    {
                        throw new Reject(ErrorBadParameter);
                    }

                    Range(v[8], 0, 3);
                    d.Slope = Keep(v[1], d.Slope);
                    d.Start = Keep(v[2], d.Start);
                    d.Top = Keep(v[3], d.Top);
                    d.Aspirate = Keep(v[4], d.Aspirate);
                    d.Cutoff = Keep(v[5], d.Cutoff);
                    d.Syringe = Keep(v[6], d.Syringe);
                    d.TipType = Keep(v[7], d.TipType);
                    d.TipPosition = Keep(v[8], d.TipPosition);
                    if (v.Length == 10)
                    {
                        d.Pullback = v[9];
                    }

                    d.Changed = this.Now;
                    break;
                case NonVolatileParameters.InstrumentName: // the rest of the line
                    if (rest.Length == 0)
                    {
                        throw new Reject(ErrorBadParameter);
                    }

                    this.instrumentName = string.Join(" ", rest);
                    break;
                case NonVolatileParameters.HWAddressOfLANInterface:
                    Args(rest, 1);
                    this.macAddress = rest[0];
                    break;
                case NonVolatileParameters.ResultScalingFactorForCurrentMeasurementMethod:
                    Args(rest, 1);
                    this.NeedMethod();
                    this.scalingFactors[this.method] = float.Parse(rest[0], NumberStyles.Float, Inv);
                    this.scalingDates[this.method] = this.Now;
                    break;
                case NonVolatileParameters.DefaultPMTVoltageForCurrentMeasurementMethod:
                    Args(rest, 1);
                    this.NeedMethod();
                    this.defaultPmt[this.method] = U(rest[0]);
                    break;
                case NonVolatileParameters.SetCurrentPlateAsDefaultPlate:
                    Args(rest, 0);
                    this.defaultPlate = (uint[])this.CurrentPlate.Clone();
                    this.defaultPlateChanged = this.Now;
                    break;
                case NonVolatileParameters.TemperatureControlParametersForHeater:
                case NonVolatileParameters.SerialPortBaudrate:
                case NonVolatileParameters.PlateOutPositionAdjustment:
                case NonVolatileParameters.EmissionSpectrumSmoothingValue:
                case NonVolatileParameters.LANInterfaceIPAddress:
                case NonVolatileParameters.DefinePlateSensingPosition:
                    if (rest.Length == 0)
                    {
                        throw new Reject(ErrorBadParameter);
                    }

                    break; // accepted, not modelled
                default:
                    throw new Reject(ErrorBadParameter);
            }

            return StatusOk;
        }

        private uint SetVolatile(string[] a)
        {
            if (a.Length < 1)
            {
                throw new Reject(ErrorBadParameter);
            }

            var v = a.Skip(1).Select(U).ToArray();
            switch ((VolatileParameters)U(a[0]))
            {
                case VolatileParameters.MeasureParameters:
                    Args(v, 9);
                    Range(v[1], 1, 8);
                    this.measureParameters = v;
                    break;
                case VolatileParameters.PlateMoveParameters: // acceleration, speed, settle delay
                    Args(v, 3);
                    this.plateMove = v;
                    break;
                case VolatileParameters.MeasureMethod:
                    Args(v, 1);
                    this.NeedInstalled((int)v[0]);
                    this.method = (int)v[0];
                    break;
                case VolatileParameters.AutomaticCalibrationSelection: // on/off [methods]
                    if (v.Length < 1)
                    {
                        throw new Reject(ErrorBadParameter);
                    }

                    foreach (var m in v.Skip(1))
                    {
                        this.NeedInstalled((int)m);
                    }

                    this.autoCalibration = Flag(v[0]);
                    this.autoCalibrationMethods = v.Skip(1).Select(m => (int)m).ToList();
                    break;
                case VolatileParameters.StatusReporting:
                    Args(v, 1);
                    this.statusReporting = Flag(v[0]);
                    break;
                case VolatileParameters.PlateSensing:
                    Args(v, 1);
                    this.plateSensing = Flag(v[0]);
                    break;
                case VolatileParameters.AutomaticDispenserTipPriming: // volume [limit]; 0 = off
                    if (v.Length != 1 && v.Length != 2)
                    {
                        throw new Reject(ErrorBadParameter);
                    }

                    this.autoPrimeVolume = v[0];
                    this.autoPrimeLimit = v.Length == 2 ? v[1] : 0;
                    break;
                case VolatileParameters.DispenserParameters: // d slope start top aspirate cutoff
                    Args(v, 6);
                    var d = this.Installed(v[0]);
                    d.Slope = v[1];
                    d.Start = v[2];
                    d.Top = v[3];
                    d.Aspirate = v[4];
                    d.Cutoff = v[5];
                    break;
                case VolatileParameters.TRF_TimingParameters: // pairs (delay, integration)
                    if (v.Length % 2 != 0)
                    {
                        throw new Reject(ErrorBadParameter);
                    }

                    for (int i = 0; i < v.Length; i += 2)
                    {
                        if (v[i] > 2399 || v[i + 1] < 1 || v[i] + v[i + 1] > 2400)
                        {
                            throw new Reject(ErrorBadParameter);
                        }
                    }

                    this.trfTimings = v.ToList();
                    break;
                case VolatileParameters.ExpandedDynamicRange:
                    Args(v, 1);
                    this.expandedDynamicRange = Flag(v[0]);
                    break;
                case VolatileParameters.TFRDecay: // start stop step integration
                    Args(v, 4);
                    if (v[2] == 0 || v[1] < v[0])
                    {
                        throw new Reject(ErrorBadParameter);
                    }

                    this.trfDecay = v;
                    break;
                case VolatileParameters.LuminometricDarkLevelInterpolation:
                    Args(v, 1);
                    this.darkLevelInterpolation = Range(v[0], 0, 2);
                    break;
                case VolatileParameters.SpectralResponseCorrection:
                    Args(v, 1);
                    this.spectralCorrection = Flag(v[0]);
                    break;
                default:
                    throw new Reject(ErrorBadParameter);
            }

            return StatusOk;
        }

        private uint Temperature(string[] a, List<string> data)
        {
            // "TEM" reads; "TEM t" sets the incubator (tenths of a degree, 0 = off); "TEM t i" also
            // sets the monitoring interval (hundredths of a second, 0 = stop). Each answer carries
            // one temperature line.
            if (a.Length > 2)
            {
                throw new Reject(ErrorBadParameter);
            }

            if (a.Length >= 1)
            {
                this.incubatorSetPoint = (int)Range(U(a[0]), 0, 450);
            }

            if (a.Length == 2)
            {
                this.temperatureInterval = U(a[1]);
            }

            // No heating model: the plate reaches the set point at once, and sits at room
            // temperature when off. A sensor outside 10.0..50.0 degrees reads "<MIN" or ">MAX".
            var room = this.settings.RoomTemperature;
            var tray = Math.Max(this.incubatorSetPoint, room);
            data.Add("TEM " + string.Join(" ", new[] { tray, tray + 1, tray - 1, room + 30 }.Select(Sensor)));
            return StatusOk;
        }

        private static string Sensor(int t) => t < 100 ? "<MIN" : t > 500 ? ">MAX" : t.ToString(Inv);

        private uint Shake(string[] a)
        {
            // SHA total on off amplitude frequency mode; "SHA 0 0 0 a f 0" stops.
            Args(a, 6);
            var v = a.Select(U).ToArray();
            Range(v[5], 0, 2);
            if (v[0] == 0 && v[1] == 0 && v[2] == 0)
            {
                this.shake = null;
                return StatusOk;
            }

            if (!this.IsPlateIn)
            {
                throw new Reject(ErrorPlateOut);
            }

            // Background mode keeps shaking; timed modes end with the command (no timing model).
            this.shake = v[5] == (uint)InstrumentCmdParser.ShakeMode.Background ? v : null;
            return StatusOk;
        }

        private uint DefineFilter(string[] a)
        {
            // LFI position wavelength bandwidth description dd.MM.yyyy HH:mm:ss; wavelength 0 deletes.
            Args(a, 6);
            this.NeedLumino();
            var position = Range(U(a[0]), 1, 8);
            var wavelength = U(a[1]);
            var bw = U(a[2]);
            var created = DateTime.ParseExact(a[4] + " " + a[5], "dd.MM.yyyy HH:mm:ss", Inv);
            if (wavelength == 0)
            {
                this.luminoFilters.Remove(position);
            }
            else
            {
                this.luminoFilters[position] = new LuminoFilter { Wavelength = wavelength, Bandwidth = bw, Description = a[3], Created = created };
            }

            return StatusOk;
        }

        private uint ReadData(string[] a, List<string> data)
        {
            // REA B|W hex-address -> "REA <decimal> <hex>". D205 holds the lumino presence bits
            // ParseResponseLumiSensPresent reads: base 10 in bits 1..0, module 001 in bits 4..2.
            Args(a, 2);
            if (a[0] != "B" && a[0] != "W")
            {
                throw new Reject(ErrorBadParameter);
            }

            var address = uint.Parse(a[1], NumberStyles.AllowHexSpecifier, Inv);
            var value = address == 0xD205 ? (this.settings.LuminoModuleInstalled ? 0x06 : 0x02) : 0;
            data.Add(string.Format(Inv, "REA {0} {1}", value, value.ToString(a[0] == "B" ? "X2" : "X4", Inv)));
            return StatusOk;
        }

        private Dispenser Installed(uint number)
        {
            if (!this.dispensers.TryGetValue(number, out var d))
            {
                throw new Reject(ErrorNoSuchDispenser);
            }

            return d;
        }

        private void NeedLumino()
        {
            if (!this.settings.LuminoModuleInstalled)
            {
                throw new Reject(ErrorNoLuminoModule);
            }
        }

        private void NeedMethod()
        {
            if (this.method == 0)
            {
                throw new Reject(ErrorNotReady);
            }
        }

        private void NeedInstalled(int m)
        {
            if (!this.Methods.Any(x => (int)x == m))
            {
                throw new Reject(ErrorMethodNotInstalled);
            }
        }

        private string LuminoSerial() => this.userParameters.TryGetValue("InstalledLumiSens", out var s) ? s : string.Empty;

        private static uint U(string s) => uint.Parse(s, NumberStyles.None, Inv);

        private static bool Flag(uint v) => Range(v, 0, 1) == 1;

        private static uint Keep(uint value, uint current) => value == 0 ? current : value;

        private static uint Range(uint v, uint min, uint max)
        {
            if (v < min || v > max)
            {
                throw new Reject(ErrorBadParameter);
            }

            return v;
        }

        private static void Args<T>(T[] a, int count)
        {
            if (a.Length != count)
            {
                throw new Reject(ErrorBadParameter);
            }
        }

        private sealed class Reject : Exception
        {
            public Reject(uint status)
            {
                this.Status = status;
            }

            public uint Status { get; }
        }

        private sealed class Dispenser
        {
            public uint Slope = 5, Start = 10, Top = 100, Aspirate = 100, Cutoff = 10;
            public uint Syringe = 5000, TipType = 1, TipPosition = 1, Pullback = 0;
            public DateTime Changed = new DateTime(2024, 1, 15, 9, 30, 0);
            public uint Primed;
        }

        private sealed class LuminoFilter
        {
            public uint Wavelength, Bandwidth;
            public string Description;
            public DateTime Created;
        }
    }
}
