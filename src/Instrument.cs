/*
 * Models one plate reader: handshake and setup code fill its state through the Set, Add and Clear
 * methods (filters, dispensers, primed dispensers, measurement methods, tray code, plate status),
 * and GetInstrument turns that state into a platform domain Instrument with one module per
 * installed part. Which modules appear depends on the measurement method list, so
 * AddMeasurementMethods must run before GetInstrument for the optics modules to match the
 * hardware. IncubatorSetTemperature uses int.MinValue as "not known yet". GetInstrument then falls
 * back to the record that PostHandshakeModelUpdate stored. Outgoing commands are newline
 * terminated, and responses are split on CRLF and logged line by line.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.VarioskanFlash.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Instrument.Resources;

    /// <summary>
    /// Holds the reader's reported state on top of BaseInstrument and builds the domain model and
    /// handshake result from it.
    /// </summary>
    public class Instrument : BaseInstrument
    {
        /// <summary>
        /// Created once in the constructor with this instance, so the report builder always reads
        /// this object's live state.
        /// </summary>
        private readonly ReportDataBuilder _reportGenerator;

        /// <summary>
        /// Zero means no tray code is known; GetInstrument then attaches no plate adapter to the
        /// plate handling module.
        /// </summary>
        private uint _plateTrayCode;

        private bool _isSpectralSensitivityCorrectionOn;

        private bool _isPlateIn;

        private bool _isWasteWellsInserted;

        /// <summary>
        /// Replaced with a new bag by ClearFilters instead of being emptied, so a list returned by
        /// Filters before the clear still holds the old filters.
        /// </summary>
        private ConcurrentBag<Filter> _filters = new ConcurrentBag<Filter>();

        /// <summary>
        /// Changed in place by AddMeasurementMethods and ClearMeasurementMethods; the
        /// MeasurementMethods property hands out this same list, so callers see and can change it.
        /// </summary>
        private List<MeasureMethod> _measurementMethods = new List<MeasureMethod>();

        public Instrument(IInstrumentCommunication communication, ILog log)
            : base(communication, log)
        {
            Type = InstrumentIdentification.GetInstrumentType(InstrumentIdentification.VARIOSKAN_FLASH_ID);
            IsTemperatureLoggingRequired = true;
            // Sixty seconds.
            SetTemperatureInterval = new TimeSpan(0, 0, 60);
            // int.MinValue marks "no set temperature known"; GetInstrument replaces it with the
            // stored database value when that value is set.
            IncubatorSetTemperature = int.MinValue;
            AutoPrimeSetting = Platform.Domain.AutoPrimeVolume.PrimeVol_150ul;

            _reportGenerator = new ReportDataBuilder(this);
            DispenserParameters = new ConcurrentBag<IDispenserParameters>();
            PrimedDispensers = new List<uint>();
        }

        public virtual ReportDataBuilder ReportGenerator
        {
            get
            {
                return _reportGenerator;
            }
        }

        /// <summary>
        /// Example: firmware 3.9 gives Unsupported, 4.0 gives DeprecatedFirmware, and 4.1 or 5.0
        /// gives Supported, because the minor version is checked only when the major version is
        /// exactly 4.
        /// </summary>
        public override InstrumentCompatibility Compatibility
        {
            get
            {
                if (MajorVersion < 4)
                {
                    return InstrumentCompatibility.Unsupported;
                }

                if (MajorVersion == 4 && MinorVersion < 1)
                {
                    return InstrumentCompatibility.DeprecatedFirmware;
                }

                return InstrumentCompatibility.Supported;
            }
        }

        /// <summary>
        /// Returns a fresh copy on each call, so adding to or removing from the result leaves the
        /// instrument's filters unchanged.
        /// </summary>
        public List<Filter> Filters
        {
            get
            {
                return _filters.ToList();
            }
        }

        public override uint PlateTrayCode
        {
            get
            {
                return _plateTrayCode;
            }
        }

        public override bool IsSpectralSensitivityCorrectionOn
        {
            get
            {
                return _isSpectralSensitivityCorrectionOn;
            }
        }

        public override bool IsPlateIn
        {
            get
            {
                return _isPlateIn;
            }
        }

        public override bool IsWasteWellsInserted
        {
            get
            {
                return _isWasteWellsInserted;
            }
        }

        public List<MeasureMethod> MeasurementMethods
        {
            get
            {
                return _measurementMethods;
            }
        }

        public TimeSpan SetTemperatureInterval { get; set; }

        /// <summary>
        /// Derived only from the measurement method list, so it stays false until a method list
        /// holding LuminometricUsingLuminoOptics has been added.
        /// </summary>
        public bool IsLuminoModuleInstalled
        {
            get
            {
                return MeasurementMethods.Any(s => s == MeasureMethod.LuminometricUsingLuminoOptics);
            }
        }

        public string LuminoModuleSerialNumber { get; set; }

        public DateTime? LuminoModuleCalibrationDate { get; set; }

        public float? LuminoScalingFactor { get; set; }

        public DateTime? LumiSensOffsetCalibrationDate { get; set; }

        public AutoPrimeVolume AutoPrimeSetting { get; set; }

        public int IncubatorSetTemperature { get; set; }

        protected ConcurrentBag<IDispenserParameters> DispenserParameters { get; set; }

        protected List<uint> PrimedDispensers { get; set; }

        /// <summary>
        /// True when any listed method reads from below the plate; decides whether GetInstrument
        /// adds the bottom optics module.
        /// </summary>
        private bool IsBottomOpticsModuleInstalled
        {
            get
            {
                foreach (MeasureMethod method in MeasurementMethods)
                {
                    switch (method)
                    {
                        case MeasureMethod.FluorometricBelowPlate:
                        case MeasureMethod.TRF_BelowPlate:
                        case MeasureMethod.TRFDecay_BelowPlate:
                            return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Appends a newline only when one is missing: "abc" is sent as "abc\n" and "abc\n" is sent
        /// unchanged. The command must not be null, because EndsWith is called on it.
        /// </summary>
        public override void SendCommand(string command)
        {
            if (!command.EndsWith("\n"))
            {
                command += "\n";
            }

            base.SendCommand(command);
        }

        /// <summary>
        /// Builds a new domain object with new Guids on every call, so two calls give instruments
        /// with different Ids. The only state it changes is IncubatorSetTemperature.
        /// </summary>
        public override Brimerel.MIP.Platform.Domain.Instrument GetInstrument()
        {
            Brimerel.MIP.Platform.Domain.Instrument instrument = new Platform.Domain.Instrument
                {
                  Id = Guid.NewGuid(),
                  InstrumentType = Type,
                  SerialNumber = SerialNumber,
                  AutoPrimeSetting = AutoPrimeSetting,
                  MajorVersion = Convert.ToInt16(MajorVersion),
                  MinorVersion = Convert.ToInt16(MinorVersion),
                  Build = Convert.ToInt16(Build)
                };

            // The plate handling and incubator modules are always added, whatever hardware was
            // reported.
            InstrumentModule instrumentModule = new InstrumentModule
                {
                  Id = Guid.NewGuid(),
                  InstrumentModuleType = InstrumentModuleType.PlateHandling
                };

            if (_plateTrayCode != 0)
            {
                instrumentModule.PlateAdapter = new Platform.Domain.PlateAdapter
                    {
                      Number = (int)_plateTrayCode
                    };
            }

            instrument.InstrumentModules.Add(instrumentModule);

            InstrumentModule instrumentIncubator = new InstrumentModule
                {
                  Id = Guid.NewGuid(),
                  InstrumentModuleType = InstrumentModuleType.Incubatior
                };

            instrument.InstrumentModules.Add(instrumentIncubator);

            // If this object has no temperature and the stored record has one, the stored value
            // goes to the result and is also kept here, so later calls take the else branch.
            // Example: local int.MinValue and stored 37 make both 37. In every other case the
            // local value is used, and it can still be int.MinValue.
            if (IncubatorSetTemperature == int.MinValue && InstrumentFromDb != null
                                                        && InstrumentFromDb.IncubatorSetTemperature != int.MinValue)
            {
                instrument.IncubatorSetTemperature = InstrumentFromDb.IncubatorSetTemperature;
                IncubatorSetTemperature = InstrumentFromDb.IncubatorSetTemperature;
            }
            else
            {
                instrument.IncubatorSetTemperature = IncubatorSetTemperature;
            }

            // Abs, Fl and UV are always set on the top optics; Lum is OR-ed in below only when the
            // lumino module is present.
            InstrumentModule instrumentOptics = new InstrumentModule
                {
                  Id = Guid.NewGuid(),
                  InstrumentModuleType = InstrumentModuleType.TopOptics,
                  Name = Platform.Domain.Resources.Platform_Domain.InstrumentModule_TopOptics,
                  MeasurementTechnologyTypes =
                    MeasurementTechnologyTypes.Abs | MeasurementTechnologyTypes.Fl
                    | MeasurementTechnologyTypes.UV,
                  MeasurementMethods =
                    Platform.Domain.MeasurementMethods.Abs | Platform.Domain.MeasurementMethods.Fl | Platform.Domain.MeasurementMethods.UV
                };

            if (IsLuminoModuleInstalled)
            {
                instrumentOptics.MeasurementTechnologyTypes |= MeasurementTechnologyTypes.Lum;
                instrumentOptics.MeasurementMethods |= Platform.Domain.MeasurementMethods.Lum;
            }

            instrument.InstrumentModules.Add(instrumentOptics);

            if (IsBottomOpticsModuleInstalled)
            {
                // Uses the same module type as the top optics module, so only its Name and its
                // bottom-read method flags set it apart.
                InstrumentModule instrumentBottomOptics = new InstrumentModule
                    {
                      Id = Guid.NewGuid(),
                      InstrumentModuleType = InstrumentModuleType.TopOptics,
                      Name = Platform.Domain.Resources.Platform_Domain.InstrumentModule_BottomOptics,
                      MeasurementTechnologyTypes = MeasurementTechnologyTypes.Fl | MeasurementTechnologyTypes.UV,
                      MeasurementMethods = Platform.Domain.MeasurementMethods.FlBottom | Platform.Domain.MeasurementMethods.UVBottom | Platform.Domain.MeasurementMethods.FABottomRead680
                    };

                instrument.InstrumentModules.Add(instrumentBottomOptics);
            }

            if (IsLuminoModuleInstalled)
            {
                InstrumentModule instrumentLuminoOptics = new InstrumentModule
                    {
                      Id = Guid.NewGuid(),
                      InstrumentModuleType = InstrumentModuleType.TopOptics,
                      Name = Platform.Domain.Resources.Platform_Domain.InstrumentModule_LumiSens,
                      MeasurementTechnologyTypes = MeasurementTechnologyTypes.LumiSens,
                      MeasurementMethods = Platform.Domain.MeasurementMethods.LumiSens,
                      SerialNumber = LuminoModuleSerialNumber,
                      CalibrationDate = LuminoModuleCalibrationDate
                    };

                // The eight-slot container receives a copy of every current filter with a new Id,
                // so the domain filters do not share objects with the bag.
                FilterContainer filterContainer = new FilterContainer
                    {
                      Id = Guid.NewGuid(),
                      Type = FilterContainerType.Slot,
                      Shape = FilterContainerShape.Flat,
                      NumSlots = 8
                    };

                instrumentLuminoOptics.FilterContainers.Add(filterContainer);

                foreach (Filter filter in Filters)
                {
                    var luminoFilter = new Filter()
                        {
                          Id = Guid.NewGuid(),
                          Position = filter.Position,
                          Wavelength = filter.Wavelength,
                          Bandwidth = filter.Bandwidth,
                          Name = filter.Name,
                          InstallationDate = filter.InstallationDate
                        };

                    filterContainer.Filters.Add(luminoFilter);
                }

                instrument.InstrumentModules.Add(instrumentLuminoOptics);
            }

            // Adds one dispense module per stored parameter entry, in the bag's enumeration order,
            // with each uint value cast to int.
            foreach (IDispenserParameters dispenserParameter in DispenserParameters)
            {
                InstrumentModule instrumentDispenser = new InstrumentModule
                    {
                      Id = Guid.NewGuid(),
                      InstrumentModuleType = InstrumentModuleType.DispenseHandling,
                      Dispenser = (int)dispenserParameter.Dispenser,
                      Slope = (int)dispenserParameter.Slope,
                      StartSpeed = (int)dispenserParameter.StartSpeed,
                      TopSpeed = (int)dispenserParameter.TopSpeed,
                      AspirateSpeed = (int)dispenserParameter.AspirateSpeed,
                      CutOffSpeed = (int)dispenserParameter.CutOffSpeed,
                      SyringeSize = (int)dispenserParameter.SyringeSize,
                      TipType = (int)dispenserParameter.TipType,
                      TipPosition = dispenserParameter.TipPosition,
                      PullBackVolume = (int)dispenserParameter.PullBackVolume,
                      WhenSet = dispenserParameter.WhenSet
                    };

                instrument.InstrumentModules.Add(instrumentDispenser);
            }

            // Extra settings are written only with the lumino module and at least one value
            // present. Example: scaling factor 1.2 and no date give settings that carry only the
            // factor.
            if (IsLuminoModuleInstalled && !(LuminoScalingFactor == null
                                             && LumiSensOffsetCalibrationDate == null))
            {
              Platform.Domain.ExtraInstrumentSettings settings = new Platform.Domain.ExtraInstrumentSettings();

              if (LuminoScalingFactor != null)
              {
                settings.LuminoScalingFactory = LuminoScalingFactor.Value;
              }

              if (LumiSensOffsetCalibrationDate != null)
              {
                settings.LuminoAlignmentDate = LumiSensOffsetCalibrationDate.Value;
              }

              instrument.UpdateExtraSettings(settings);
            }

            return instrument;
        }

        /// <summary>
        /// Keeps the database record only when it holds a set temperature, and returns whether it
        /// was kept. The argument is dereferenced, so it must not be null.
        /// </summary>
        public override bool PostHandshakeModelUpdate(Platform.Domain.Instrument instrumentFromDb)
        {
            if (instrumentFromDb.IncubatorSetTemperature != int.MinValue)
            {
                InstrumentFromDb = instrumentFromDb;
                return true;
            }

            return false;
        }

        /// <summary>
        /// No check for duplicates: adding position 2 twice stores two filters, and both are copied
        /// into the lumino container.
        /// </summary>
        public void AddFilter(
            int position,
            string name,
            int wavelength,
            int bandwidth,
            DateTime installationDate)
        {
            Filter filter = new Filter
                {
                  Name = name,
                  InstallationDate = installationDate,
                  Wavelength = wavelength,
                  Bandwidth = bandwidth,
                  Position = position
                };

            _filters.Add(filter);
        }

        public void ClearFilters()
        {
            _filters = new ConcurrentBag<Filter>();
        }

        /// <summary>
        /// Returns the live bag. ClearDispensers swaps in a new bag, so a reference taken earlier
        /// keeps the old entries.
        /// </summary>
        public override IEnumerable<IDispenserParameters> GetDispenserParameters()
        {
            return DispenserParameters;
        }

        public void AddDispenser(
            uint dispenser,
            uint slope,
            uint startSpeed,
            uint topSpeed,
            uint aspirateSpeed,
            uint cutOffSpeed,
            uint syringeSize,
            uint tipType,
            InstrumentTipPosition tipPosition,
            uint pullBackVolume,
            DateTime whenSet)
        {
            // Appends without replacing, so a second entry with the same dispenser number produces
            // a second dispense module in GetInstrument.
            DispenserParameters.Add(new DispenserParameters(
                dispenser, slope, startSpeed, topSpeed, aspirateSpeed, cutOffSpeed, syringeSize, tipType, tipPosition, pullBackVolume, whenSet));
        }

        public void ClearDispensers()
        {
            DispenserParameters = new ConcurrentBag<IDispenserParameters>();
        }

        /// <summary>
        /// Matches on the dispenser number only, so any stored entry with that number counts as
        /// installed.
        /// </summary>
        public override bool IsDispenserInstalled(uint dispenser)
        {
            return DispenserParameters.Any(s => s.Dispenser == dispenser);
        }

        public void ClearPrimedDispensers()
        {
            PrimedDispensers.Clear();
        }

        /// <summary>
        /// Returns the live list. ClearPrimedDispensers empties that same list, while
        /// SetPrimedDispensers replaces it with a copy, leaving earlier references unchanged.
        /// </summary>
        public override IEnumerable<uint> GetPrimedDispensers()
        {
            return PrimedDispensers;
        }

        public void SetPrimedDispensers(IEnumerable<uint> dispensers)
        {
            // Copies the sequence, so later changes to the caller's collection do not reach the
            // instrument.
            PrimedDispensers = new List<uint>(dispensers);
        }

        public void AddMeasurementMethods(IEnumerable<MeasureMethod> methods)
        {
            // Appends, so calling it again without ClearMeasurementMethods keeps the earlier
            // methods and any duplicates.
            _measurementMethods.AddRange(methods);
        }

        public void ClearMeasurementMethods()
        {
            _measurementMethods.Clear();
        }

        public void SetPlateTrayCode(uint code)
        {
            _plateTrayCode = code;
        }

        public void SetSpectralSensitivityCorrection(bool onOff)
        {
            _isSpectralSensitivityCorrectionOn = onOff;
        }

        public void SetPlateInResponse(bool isPlateIn, bool isWasteWellsInserted)
        {
            _isPlateIn = isPlateIn;
            _isWasteWellsInserted = isWasteWellsInserted;
        }

        /// <summary>
        /// Commands are accepted only after a successful handshake. The scan stops at the first
        /// check still Absent. In that case the event receives every check except key 0, not only
        /// the absent ones, with the description text attached. When no check is absent, the list
        /// passed on stays null.
        /// </summary>
        public override void SetHandshakeDone(bool success = true, bool hasError = false, int errorCode = 0, string errorMessage = null)
        {
            TakingCommands = success;

            bool allStartUpChecksWereDone = true;

            foreach (StartupCheckItem startupCheckItem in StartupChecks.Values)
            {
                if (startupCheckItem.Status == CheckStatus.Absent)
                {
                    allStartUpChecksWereDone = false;
                    break;
                }
            }

            IList<StartupCheckItem> notPassedChecks = null;

            if (!allStartUpChecksWereDone)
            {
                notPassedChecks = new List<StartupCheckItem>();

                foreach (var check in StartupChecks)
                {
                    var checkItem = new StartupCheckItem(check.Key, check.Value.Status);

                    // Example: key 3 looks up the resource named "REP_StartUpStatus_3" in the
                    // current UI culture.
                    string description = Vario_Instrument.ResourceManager.GetString(
                        string.Concat("REP_StartUpStatus_", check.Key));

                    // Key 0 is looked up but left out of the list.
                    if (check.Key != 0)
                    {
                        checkItem.Description = description;
                        notPassedChecks.Add(checkItem);
                    }
                }
            }

            FireHandshakeDoneEvent(success, hasError, errorCode, errorMessage, allStartUpChecksWereDone, Compatibility, notPassedChecks);
        }

        /// <summary>
        /// Passes the type identifier and serial number through to a new ErrorProvider on each
        /// call.
        /// </summary>
        public override string GetErrorMessage(int errorCode, bool isError, bool isWarning, bool prefix = true)
        {
            return new ErrorProvider().GetErrorMessage(errorCode, isError, isWarning, Type.Identifier, SerialNumber, prefix);
        }

        protected override List<string> HandleResponse(string response)
        {
            // Splits only on the CRLF pair and drops empty pieces. Example: "A\r\n\r\nB\r\n" gives
            // "A" and "B", and each piece is logged with the "<-" marker before the list is
            // returned.
            var split = response.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            split.ForEach(s=>WriteToLog("<-", s));
            return split;
        }
    }
}
