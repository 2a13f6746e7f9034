/*
 * Collects instrument parameters, calibration values, logs and curve points into keyed
 * collections, and turns the ones that match a ReportType into localized report sections on
 * request. Callers fill the collections through the Add methods, which overwrite the value stored
 * under a key, or through the curve methods, which append points. BuildData then only reads them
 * and emits ReportSection objects that carry label/value rows, tables, error entries or graph
 * points. Labels come from the Vario_Instrument resources, either as named strings or by looking
 * up an enum member's name. Stored values stay between BuildData calls until a Clear method or
 * ClearAllReportData empties them, so a report shows stale data unless the caller clears it before
 * refilling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Resources;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.VarioskanFlash.Instrument.Resources;

namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{    
  /// <summary>
  /// One mutable set of report data tied to one Instrument. No member takes a lock and the
  /// collections are plain dictionaries and lists, so filling and building from different threads
  /// needs coordination outside this class.
  /// </summary>
  public class ReportDataBuilder
  {
    /// <summary>
    /// Startup-check key whose entry reports a tick count (the tuple's second item) instead of a
    /// check status. BuildData and GetLocalizedStartupCheckName both treat this key specially.
    /// </summary>
    private const int CurrentTickCountItem = 0;

    /// <summary>
    /// Maps a startup check number to its status and tick value. AddStartupCheck overwrites by
    /// number, so each check appears at most once, and rows are reported in the dictionary's
    /// enumeration order.
    /// </summary>
    private readonly Dictionary<int, Tuple<CheckStatus, UInt64>> _startupChecks = new Dictionary<int, Tuple<CheckStatus, ulong>>();
    /// <summary>
    /// Maps each motor to its position text. BuildData reports every entry except DropShieldPos.
    /// </summary>
    private readonly Dictionary<InstrumentCmdParser.ActualMotorPosSteps, string> _actualMotorPosSteps = new Dictionary<InstrumentCmdParser.ActualMotorPosSteps, string>();
    /// <summary>
    /// Error entries keyed by (running index, error code), so the same code can be stored many
    /// times. Each value holds the time and the description passed to AddErrorLog.
    /// </summary>
    private readonly Dictionary<Tuple<uint, uint>, Tuple<DateTime, string>> _errorLogs = new Dictionary<Tuple<uint, uint>, Tuple<DateTime, string>>();
    private readonly Dictionary<InstrumentCmdParser.MeasurementParamsADConverter, string> _measurementParamsADConverter = new Dictionary<InstrumentCmdParser.MeasurementParamsADConverter, string>();
    /// <summary>
    /// Maps each AD converter item to the pair passed to AddMeasurementParamsADConverterSDmV as
    /// noise and offset. BuildData prints both numbers in one value.
    /// </summary>
    private readonly Dictionary<InstrumentCmdParser.MeasurementParamsADConverterSDmV, Tuple<float, float>> _measurementParamsADConverterSDmV = new Dictionary<InstrumentCmdParser.MeasurementParamsADConverterSDmV, Tuple<float, float>>();
    private readonly Dictionary<InstrumentCmdParser.MeasurementParamsFactoryCalibrationData, string> _measurementParamsFactoryCalibrationData = new Dictionary<InstrumentCmdParser.MeasurementParamsFactoryCalibrationData, string>();
    private readonly Dictionary<InstrumentCmdParser.MeasurementParamsBandwidthSelection, int> _measurementParamsBandwidthSelection = new Dictionary<InstrumentCmdParser.MeasurementParamsBandwidthSelection, int>();
    private readonly Dictionary<InstrumentCmdParser.MeasurementParamsDynRangeVoltagesEmission, uint> _measurementParamsDynRangeVoltagesEmission = new Dictionary<InstrumentCmdParser.MeasurementParamsDynRangeVoltagesEmission, uint>();
    private readonly Dictionary<InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens, string> _measurementParamsDynRangeVoltagesLumiSens = new Dictionary<InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens, string>();
    private readonly Dictionary<InstrumentCmdParser.PlateMotors, string> _mechAndElectParamsPlateMotors = new Dictionary<InstrumentCmdParser.PlateMotors, string>();
    /// <summary>
    /// The three grating maps (offset, home reference, constant) are cleared together by
    /// ClearMechAndElectParamsGratingControls. Each is reported only when it holds exactly four
    /// gratings.
    /// </summary>
    private readonly Dictionary<InstrumentCmdParser.GratingControls, int> _mechAndElectParamsGratingControlsOffset = new Dictionary<InstrumentCmdParser.GratingControls, int>();
    private readonly Dictionary<InstrumentCmdParser.GratingControls, int> _mechAndElectParamsGratingControlsHomeReference = new Dictionary<InstrumentCmdParser.GratingControls, int>();
    private readonly Dictionary<InstrumentCmdParser.GratingControls, float> _mechAndElectParamsGratingControlsConst = new Dictionary<InstrumentCmdParser.GratingControls, float>();
    private readonly Dictionary<InstrumentCmdParser.TemperatureADOffsetsLimits, int> _mechAndElectParamsTemperatureADOffsetsLimits = new Dictionary<InstrumentCmdParser.TemperatureADOffsetsLimits, int>();
    /// <summary>
    /// Heating element parameters by element. BuildData writes one section per stored element, with
    /// fixed labels for the three known elements.
    /// </summary>
    private readonly Dictionary<InstrumentCmdParser.TemperatureElements, HeatingElementParameter> _mechAndElectParamsHeatingElements = new Dictionary<InstrumentCmdParser.TemperatureElements, HeatingElementParameter>();
    /// <summary>
    /// Raw temperature readings by element. AddTemperatureDataElements fills this map, and
    /// ClearAllReportData empties it along with the other maps.
    /// </summary>
    private readonly Dictionary<InstrumentCmdParser.TemperatureElements, TemperatureRawData> _temperatureDataElements = new Dictionary<InstrumentCmdParser.TemperatureElements, TemperatureRawData>();
    private readonly Dictionary<InstrumentCmdParser.DefaultPlateParams, string> _mechAndElectParamsDefaultPlateParams = new Dictionary<InstrumentCmdParser.DefaultPlateParams, string>();
    /// <summary>
    /// Scaling factor and the time it was set, keyed by measurement method. These entries become
    /// the rows of a table in the General report.
    /// </summary>
    private readonly Dictionary<MeasureMethod, Tuple<float, DateTime>> _resultScalingFactors = new Dictionary<MeasureMethod, Tuple<float, DateTime>>();
    /// <summary>
    /// PMT voltage and the time it was set, keyed by measurement method. These entries become the
    /// rows of a second table in the General report.
    /// </summary>
    private readonly Dictionary<MeasureMethod, Tuple<uint, DateTime>> _pmtVoltages = new Dictionary<MeasureMethod, Tuple<uint, DateTime>>();
    /// <summary>
    /// Curve points per curve type, kept in the order they were added. A list is created on the
    /// first point for a type, so every stored list has at least one point.
    /// </summary>
    private readonly Dictionary<InstrumentCmdParser.GratingCurveType, List<Tuple<int, float>>> _gratingCurves = new Dictionary<InstrumentCmdParser.GratingCurveType, List<Tuple<int, float>>>();
    private readonly Dictionary<InstrumentCmdParser.RESCurveType, List<Tuple<uint, float>>> _resCurves = new Dictionary<InstrumentCmdParser.RESCurveType, List<Tuple<uint, float>>>();
    private readonly Dictionary<InstrumentCmdParser.LampOutputPowerWaveType, List<Tuple<uint, uint>>> _lampOutputCurves = new Dictionary<InstrumentCmdParser.LampOutputPowerWaveType, List<Tuple<uint, uint>>>();
    private readonly Dictionary<InstrumentCmdParser.RFESCurveType, List<Tuple<uint, float>>> _rfesCurves = new Dictionary<InstrumentCmdParser.RFESCurveType, List<Tuple<uint, float>>>();
    
    /// <summary>
    /// Requires an instrument because BuildData reads its name, serial number, version, measurement
    /// methods and dispenser parameters. A null argument throws ArgumentNullException before any
    /// property is set.
    /// </summary>
    public ReportDataBuilder(Instrument instrument)
    {
      if (instrument == null)
      {
        throw new ArgumentNullException("instrument");
      }

      Instrument = instrument;
      // Starts the PMT gain curve empty so that BuildData and ClearAllReportData can use it
      // without a null check. A caller who replaces it through the public setter must not assign
      // null, or both methods throw NullReferenceException.
      PmtGainVsPmtDacCurveData = new List<Tuple<uint, float>>();
    }

    #region Public Properties
    public Instrument Instrument { get; private set; }
    /// <summary>
    /// Written into the General section as plain text. Nothing in this class resets it,
    /// ClearAllReportData included.
    /// </summary>
    public uint FlashLampRelativeIntensity { get; set; }
    /// <summary>
    /// These getters return the backing fields themselves, so a caller who edits a returned
    /// dictionary changes what the next BuildData reports.
    /// </summary>
    public Dictionary<int, Tuple<CheckStatus, UInt64>> Checks { get { return _startupChecks; } }
    public Dictionary<InstrumentCmdParser.ActualMotorPosSteps, string> ActualMotorPosSteps { get { return _actualMotorPosSteps; } }
    public Dictionary<Tuple<uint, uint>, Tuple<DateTime, string>> ErrorLogs { get { return _errorLogs; } }
    public Dictionary<InstrumentCmdParser.MeasurementParamsADConverter, string> MeasurementParamsADConverter { get { return _measurementParamsADConverter; } }
    public Dictionary<InstrumentCmdParser.MeasurementParamsADConverterSDmV, Tuple<float, float>> MeasurementParamsADConverterSDmV { get { return _measurementParamsADConverterSDmV; } }
    public Dictionary<InstrumentCmdParser.MeasurementParamsFactoryCalibrationData, string> MeasurementParamsFactoryCalibrationData { get { return _measurementParamsFactoryCalibrationData; } }
    public Dictionary<InstrumentCmdParser.MeasurementParamsBandwidthSelection, int> MeasurementParamsBandwidthSelection { get { return _measurementParamsBandwidthSelection; } }
    public Dictionary<InstrumentCmdParser.MeasurementParamsDynRangeVoltagesEmission, uint> MeasurementParamsDynRangeVoltagesEmission { get { return _measurementParamsDynRangeVoltagesEmission; } }
    public Dictionary<InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens, string> MeasurementParamsDynRangeVoltagesLumiSens { get { return _measurementParamsDynRangeVoltagesLumiSens; } }
    public Dictionary<InstrumentCmdParser.PlateMotors, string> MechAndElectParamsPlateMotors { get { return _mechAndElectParamsPlateMotors; } }
    public Dictionary<InstrumentCmdParser.GratingControls, int> MechAndElectParamsGratingControlsOffset { get { return _mechAndElectParamsGratingControlsOffset; } }
    public Dictionary<InstrumentCmdParser.GratingControls, int> MechAndElectParamsGratingControlsHomeReference { get { return _mechAndElectParamsGratingControlsHomeReference; } }
    public Dictionary<InstrumentCmdParser.GratingControls, float> MechAndElectParamsGratingControlsConst { get { return _mechAndElectParamsGratingControlsConst; } }
    public Dictionary<InstrumentCmdParser.TemperatureADOffsetsLimits, int> MechAndElectParamsTemperatureADOffsetsLimits { get { return _mechAndElectParamsTemperatureADOffsetsLimits; } }
    public Dictionary<InstrumentCmdParser.TemperatureElements, HeatingElementParameter> MechAndElectParamsHeatingElements { get { return _mechAndElectParamsHeatingElements; } }
    public Dictionary<InstrumentCmdParser.TemperatureElements, TemperatureRawData> TemperatureDataElements { get { return _temperatureDataElements; } }
    public Dictionary<InstrumentCmdParser.DefaultPlateParams, string> MechAndElectParamsDefaultPlateParams { get { return _mechAndElectParamsDefaultPlateParams; } }
    public Dictionary<MeasureMethod, Tuple<float, DateTime>> ResultScalingFactors { get { return _resultScalingFactors; } }
    public Dictionary<InstrumentCmdParser.GratingCurveType, List<Tuple<int, float>>> GratingCurves { get { return _gratingCurves; } }
    public Dictionary<InstrumentCmdParser.RESCurveType, List<Tuple<uint, float>>> ResCurves { get { return _resCurves; } }
    public Dictionary<InstrumentCmdParser.LampOutputPowerWaveType, List<Tuple<uint, uint>>> LampOutputPowerCurves { get { return _lampOutputCurves; } }
    public Dictionary<InstrumentCmdParser.RFESCurveType, List<Tuple<uint, float>>> RFESCurves { get { return _rfesCurves; } }
    public Dictionary<MeasureMethod, Tuple<uint, DateTime>> PMTVoltages { get { return _pmtVoltages; } }
    /// <summary>
    /// Points for the PMT gain curve: Item1 becomes the X value and Item2 the Y value. The graph
    /// plots Y on a base-10 logarithmic axis.
    /// </summary>
    public List<Tuple<uint, float>> PmtGainVsPmtDacCurveData { get; set; }
    #endregion
  
    #region Public Methods
    /// <summary>
    /// Builds a new ReportData for one report type from whatever the collections hold at this
    /// moment, and never modifies them. Each case adds sections in a fixed order, and headers and
    /// subheaders are set only on the sections that open a group. A type with no case here gets a
    /// ReportData with only its ReportType set by this method. The method is virtual so a derived
    /// builder can handle more types or replace some.
    /// </summary>
    public virtual ReportData BuildData(ReportType type)
    {
      ReportData reportData = new ReportData {ReportType = type};
      // One StringBuilder is reused inside a case. Each use starts with Clear so that text from
      // the previous value does not carry into the next one.
      StringBuilder dataString = new StringBuilder();
      // Section and label/value map for the first section of a case. Later sections in the same
      // case get new instances instead of reusing these.
      ReportSection section = new ReportSection();
      Dictionary<string, string> data = new Dictionary<string, string>();
      // Resolves labels by the name of an enum member from this assembly's Vario.Instrument
      // resources. GetString returns null for a name with no resource, and Dictionary.Add throws
      // ArgumentNullException on a null key, so every enum member reported through resManager
      // needs a resource string.
      ResourceManager resManager = new ResourceManager("Brimerel.MIP.Reader.VarioskanFlash.Instrument.Resources.Vario.Instrument", typeof(ReportDataBuilder).Assembly);
        
      switch (type)
      {
        // Preface
        case ReportType.BackupReport:
        // BackupReport falls through to Preface, so both produce the same single section with the
        // instrument name, serial number and version.
        case ReportType.Preface:
          data.Add(Vario_Instrument.REP_PrefaceInstrumentName, Instrument.Name);
          data.Add(Vario_Instrument.REP_PrefaceSerialNumber, Instrument.SerialNumber);

          dataString.Clear();
          // Version text is Major.Minor.Build with the minor number padded to two digits. For
          // example, major 2, minor 5 and build 117 give 2.05.117.
          dataString.Append(Instrument.MajorVersion);
          dataString.Append(".");
          dataString.Append(Instrument.MinorVersion.ToString("D2"));
          dataString.Append(".");
          dataString.Append(Instrument.Build);
          data.Add(Vario_Instrument.REP_PrefaceSWVersion, dataString.ToString());  
          section.Data = data;
          section.Header = Vario_Instrument.REP_SectionPrefaceHeader;
          reportData.Sections.Add(section);         
          break;
        
        // General 
        case ReportType.General:          
          dataString.Clear();
          // The intensity is written as plain text and becomes the first row of the General
          // section, ahead of the method names.
          dataString.Append(FlashLampRelativeIntensity);
          data.Add(Vario_Instrument.REP_GeneralFlashLampRelativeIntensity, dataString.ToString());
          
          // Adds each supported measurement method as a row with an empty value, so the first
          // section reads as a list of names. The three dispense methods and remote injection are
          // skipped here and in both tables below.
          foreach (MeasureMethod method in Instrument.MeasurementMethods)
          {
            // do not used the dispensers commands
            if (method == MeasureMethod.Dispense1 ||
                method == MeasureMethod.Dispense2 ||
                method == MeasureMethod.Dispense3 ||
                method == MeasureMethod.RemoteInjection)
            {
              continue;
            }
            
            // Two methods that resolve to the same label would make Add throw ArgumentException,
            // because each key in a map must be unique.
            data.Add(resManager.GetString(method.ToString()), string.Empty);
          }
          section.Data = data;
          section.Header = Vario_Instrument.REP_GeneralHeader;
          section.SubHeader = Vario_Instrument.REP_GeneralMeasumentMethodsHeader;
          reportData.Sections.Add(section);

          // The scaling factor table appears only when at least one factor is stored. Count() is
          // LINQ's count of the dictionary entries.
          if (ResultScalingFactors.Count() > 0)
          {
            section = new ReportSection();
            section.TableHeaders.Add(Vario_Instrument.REP_GeneralMethod);
            section.TableHeaders.Add(Vario_Instrument.REP_GeneralScalinFactorFactorTitle);
            section.TableHeaders.Add(Vario_Instrument.REP_DateTimeTitle);
            foreach (KeyValuePair<MeasureMethod, Tuple<float, DateTime>> element in ResultScalingFactors)
            {
              // do not used the dispensers commands
              if (element.Key == MeasureMethod.Dispense1 ||
                  element.Key == MeasureMethod.Dispense2 ||
                  element.Key == MeasureMethod.Dispense3 ||
                  element.Key == MeasureMethod.RemoteInjection)
              {
                continue;
              }

              // The row id is the numeric value of the MeasureMethod, obtained through
              // Convert.ToInt16, and rows are keyed by that id, one per method. The row label
              // comes from Vario_Instrument.ResourceManager, not resManager.
              TableData tableData = new TableData { Id = Convert.ToInt16(element.Key), IdString = Vario_Instrument.ResourceManager.GetString(element.Key.ToString()) };
              // Values follow the order of TableHeaders after the method column: the factor first,
              // then the date it was set. Both use their default ToString for the current culture.
              tableData.Values.Add(element.Value.Item1.ToString());
              tableData.Values.Add(element.Value.Item2.ToString());

              section.TableDatas.Add(Convert.ToInt16(element.Key), tableData);
            }
            section.SubHeader = Vario_Instrument.REP_GeneralResultScalingFactorsHeader;
            reportData.Sections.Add(section);
          }

          // The PMT voltage table works like the scaling factor table: same filter, same row ids
          // and labels, but it shows the stored voltage and its date.
          if (PMTVoltages.Count() > 0)
          {
            section = new ReportSection();
            section.TableHeaders.Add(Vario_Instrument.REP_GeneralMethod);
            section.TableHeaders.Add(Vario_Instrument.REP_GeneralVoltageTitle);
            section.TableHeaders.Add(Vario_Instrument.REP_DateTimeTitle);
            foreach (KeyValuePair<MeasureMethod, Tuple<uint, DateTime>> element in PMTVoltages)
            {
              // do not used the dispensers commands
              if (element.Key == MeasureMethod.Dispense1 ||
                  element.Key == MeasureMethod.Dispense2 ||
                  element.Key == MeasureMethod.Dispense3 ||
                  element.Key == MeasureMethod.RemoteInjection)
              {
                continue;
              }

              TableData tableData = new TableData { Id = Convert.ToInt16(element.Key), IdString = Vario_Instrument.ResourceManager.GetString(element.Key.ToString()) };
              tableData.Values.Add(element.Value.Item1.ToString());
              tableData.Values.Add(element.Value.Item2.ToString());

              section.TableDatas.Add(Convert.ToInt16(element.Key), tableData);
            }
            section.SubHeader = Vario_Instrument.REP_GeneralDefaultPMTVoltagesHeader;
            reportData.Sections.Add(section);
          }

          // dispenser parameters
          IEnumerable<IDispenserParameters> dispenserParameters = Instrument.GetDispenserParameters();
          // The dispenser sequence is enumerated three times (Count, First, foreach), so it must
          // yield the same items each time for the default subheader to land on the first
          // dispenser. Each dispenser gets its own section and map.
          if (dispenserParameters.Count() > 0)
          {
            IDispenserParameters defaultDispParam = dispenserParameters.First();

            foreach (IDispenserParameters param in dispenserParameters)
            {
              data = new Dictionary<string, string>();
              section = new ReportSection();

              data.Add(Vario_Instrument.REP_GeneralDispenserNumber, param.Dispenser.ToString());
              // The change date uses the fixed pattern dd.MM.yyyy HH:mm with a 24-hour clock,
              // whatever the culture's own date order.
              data.Add(Vario_Instrument.REP_GeneralDispenserChangeDate, param.WhenSet.ToString("dd.MM.yyyy HH:mm"));
              data.Add(Vario_Instrument.REP_GeneralDispenserSyringeSize, param.SyringeSize.ToString());
              data.Add(Vario_Instrument.REP_GeneralDispenserTipType, param.TipType.ToString());
              data.Add(Vario_Instrument.REP_GeneralDispenserStartSpeed, param.StartSpeed.ToString());
              data.Add(Vario_Instrument.REP_GeneralDispenserSlope, param.Slope.ToString());
              data.Add(Vario_Instrument.REP_GeneralDispenserTopDispensingSpeed, param.TopSpeed.ToString());
              data.Add(Vario_Instrument.REP_GeneralDispenserCuttoffSpeed, param.CutOffSpeed.ToString());
              data.Add(Vario_Instrument.REP_GeneralDispenserTopAspirateSpeed, param.AspirateSpeed.ToString());
              data.Add(Vario_Instrument.REP_GeneralDispenserTipPos, param.TipPosition.ToString());
              data.Add(Vario_Instrument.REP_GeneralDispenserPullBackVol, param.PullBackVolume.ToString());
              // A key of a single space gives a blank spacer row. This works once per map, since a
              // second Add with the same key throws.
              data.Add(" ", " "); // add blank row

              // Only the dispenser equal to the first one in the sequence gets the
              // default-parameters subheader. The others get an empty subheader instead of
              // repeating it.
              section.SubHeader = param.Equals(defaultDispParam) ? Vario_Instrument.REP_GeneralDefaultDispenserParametersHeader : String.Empty;

              section.Data = data;
              reportData.Sections.Add(section);
            }
          }

          break;

        // StartupInitialization
        case ReportType.StartupInitialization:
          data = new Dictionary<string, string>();
          section = new ReportSection();

          // Adds one row per stored check in the dictionary's enumeration order. The tick count
          // entry shows its number, and every other entry shows its status.
          foreach (KeyValuePair<int, Tuple<CheckStatus, UInt64>> element in Checks)
          {
            if (element.Key != CurrentTickCountItem)
            {
              // NotChecked is shown with its localized text. Other statuses print their enum
              // member name unchanged.
              if (element.Value.Item1 == CheckStatus.NotChecked)
              {
                data.Add(GetLocalizedStartupCheckName(element.Key), Vario_Instrument.NotChecked);
              }
              else
              {
                data.Add(GetLocalizedStartupCheckName(element.Key), element.Value.Item1.ToString());
              }
            }
            else
            {
              // For the tick count entry the status is ignored and the unsigned 64-bit tick value
              // is printed.
              data.Add(GetLocalizedStartupCheckName(element.Key), element.Value.Item2.ToString());
            }
          }

          section.Data = data;
          section.Header = Vario_Instrument.REP_StartupInitializationHeader;
          reportData.Sections.Add(section);         
          break;
        
        // InstrumentErrorLog
        case ReportType.InstrumentErrorLog:
          // Enumerable.Reverse yields the entries in the opposite of the dictionary's enumeration
          // order. All entries go into one section.
          IEnumerable<KeyValuePair<Tuple<UInt32, UInt32>, Tuple<DateTime, string>>> errors = ErrorLogs.Reverse();
          section = new ReportSection();
          foreach (KeyValuePair<Tuple<UInt32, UInt32>, Tuple<DateTime, string>> element in errors)
          {
            // The error code becomes the entry Id, and the running index from AddErrorLog becomes
            // the key in ErrorLogDatas. Two logs with the same code therefore stay separate
            // entries.
            ErrorLogData errorData = new ErrorLogData { Id = element.Key.Item2, ErrorDate = element.Value.Item1, Description = element.Value.Item2 };
            section.ErrorLogDatas.Add(element.Key.Item1, errorData);
          }
          section.Header = Vario_Instrument.REP_InstrumentErrorLogHeader;
          reportData.Sections.Add(section);
          break;

        // ActualMotorPosSteps
        case ReportType.ActualMotorPosSteps:
          data = new Dictionary<string, string>();
          section = new ReportSection();
          foreach (KeyValuePair<InstrumentCmdParser.ActualMotorPosSteps, string> element in ActualMotorPosSteps)
          {
            // DropShieldPos is skipped even when a value is stored for it, so it never appears in
            // this section.
            if (element.Key == InstrumentCmdParser.ActualMotorPosSteps.DropShieldPos)
            {
              // instrument is not support
              continue;
            }

            data.Add(resManager.GetString(element.Key.ToString()), element.Value.ToString());
          }
          section.Data = data;
          section.Header = Vario_Instrument.REP_ActualMotorPosStepHeader;
          reportData.Sections.Add(section);
          break;
          
        // MeasurementParams
        case ReportType.MeasurementParams:
          data = new Dictionary<string, string>();
          section = new ReportSection();
          
          // ADConverter
          Dictionary<InstrumentCmdParser.MeasurementParamsADConverter, string> adConverter = MeasurementParamsADConverter;
          // The AD converter block is written only when exactly four values are stored, and the
          // four lookups expect exactly these keys. This section also carries the
          // MeasurementParams header, so the header shows only when this block is written.
          if (adConverter.Count() == 4)
          {
            data.Add(Vario_Instrument.REP_MeasurementParamsADConverterGainAdjustFactor1, adConverter[InstrumentCmdParser.MeasurementParamsADConverter.Gain1Factor].ToString());
            data.Add(Vario_Instrument.REP_MeasurementParamsADConverterGainAdjustFactor10, adConverter[InstrumentCmdParser.MeasurementParamsADConverter.Gain10Factor].ToString());
            data.Add(Vario_Instrument.REP_MeasurementParamsADConverterGainAdjustFactor100, adConverter[InstrumentCmdParser.MeasurementParamsADConverter.Gain100Factor].ToString());
            data.Add(Vario_Instrument.REP_MeasurementParamsADConverterBackgroundNoise, adConverter[InstrumentCmdParser.MeasurementParamsADConverter.BackgroundNoiseStandardDeviation].ToString());

            section.Data = data;
            section.Header = Vario_Instrument.REP_MeasurementParamsHeader;
            section.SubHeader = Vario_Instrument.REP_MeasurementParamsADConverterHeader;
            reportData.Sections.Add(section);
          }

          // ADConverterSDmV
          data = new Dictionary<string, string>();
          section = new ReportSection();
          // Every stored item becomes a row. The section is added even when the map is empty, and
          // then it holds only its subheader.
          foreach (KeyValuePair<InstrumentCmdParser.MeasurementParamsADConverterSDmV, Tuple<float, float>> element in MeasurementParamsADConverterSDmV)
          {
            dataString.Clear();
            // The value is the first number with five decimals, a tab, then the second number in
            // default format. For example, 0.0123456 and 2.5 give 0.01235, a tab and 2.5, with the
            // decimal separator taken from the current culture.
            dataString.Append(element.Value.Item1.ToString("F5"));
            dataString.Append("\t");
            dataString.Append(element.Value.Item2);
            data.Add(resManager.GetString(element.Key.ToString()), dataString.ToString());
          }
          section.Data = data;
          section.SubHeader = Vario_Instrument.REP_MeasurementParamsADConverterSDmVHeader;
          reportData.Sections.Add(section);

          data = new Dictionary<string, string>();
          section = new ReportSection();

          // The luminometric dynamic range map is read twice: once for its calibration date in the
          // factory block, and once for the full voltage block further down.
          Dictionary<InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens, string> dynamicRange = MeasurementParamsDynRangeVoltagesLumiSens;                    
          Dictionary<InstrumentCmdParser.MeasurementParamsFactoryCalibrationData, string> factoryCalibrationData = MeasurementParamsFactoryCalibrationData;          
          // The factory calibration block needs exactly three stored values. When it is skipped,
          // the luminometric calibration date is skipped with it, even if that date is stored.
          if (factoryCalibrationData.Count() == 3)
          {
            data.Add(Vario_Instrument.REP_MeasurementParamsFactoryCalibrationDateTime, factoryCalibrationData[InstrumentCmdParser.MeasurementParamsFactoryCalibrationData.FactoryCalibrationDateTime]);
            data.Add(Vario_Instrument.REP_MeasurementParamsPMTVoltageEmission405, factoryCalibrationData[InstrumentCmdParser.MeasurementParamsFactoryCalibrationData.PMTVoltageEmission405]);
            data.Add(Vario_Instrument.REP_MeasurementParamsPMTVoltageEmission695, factoryCalibrationData[InstrumentCmdParser.MeasurementParamsFactoryCalibrationData.PMTVoltageEmission695]);

            if (dynamicRange.Count() > 0)
            {
              // A dynamic range map with any entry must hold LumiSensCalibrationDateTime, or the
              // indexer throws KeyNotFoundException.
              data.Add(Vario_Instrument.REP_MeasurementParamsDynRangeVoltagesLumiSensCalibrationDate, dynamicRange[InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens.LumiSensCalibrationDateTime]);
            }

            section.Data = data;
            section.SubHeader = Vario_Instrument.REP_MeasurementParamsFactoryCalibrationDataHeader;
            reportData.Sections.Add(section);
          }

          // MeasurementParamsBandwidthSelection
          data = new Dictionary<string, string>();
          section = new ReportSection();
          // Bandwidth selections are listed under their localized enum names in stored order. The
          // section is added even when the map is empty.
          foreach (KeyValuePair<InstrumentCmdParser.MeasurementParamsBandwidthSelection, int> element in MeasurementParamsBandwidthSelection)
          {
            data.Add(resManager.GetString(element.Key.ToString()), element.Value.ToString());
          }
          section.Data = data;
          section.SubHeader = Vario_Instrument.REP_MeasurementParamsBandwidthSelectionHeader;
          reportData.Sections.Add(section);

          // MeasurementParamsDynRangeVoltagesEmission
          data = new Dictionary<string, string>();
          section = new ReportSection();
          // Emission dynamic range voltages are listed the same way, and their section is also
          // added when the map is empty.
          foreach (KeyValuePair<InstrumentCmdParser.MeasurementParamsDynRangeVoltagesEmission, uint> element in MeasurementParamsDynRangeVoltagesEmission)
          {
            data.Add(resManager.GetString(element.Key.ToString()), element.Value.ToString());
          }
          section.Data = data;
          section.SubHeader = Vario_Instrument.REP_MeasurementParamsDynRangeVoltagesEmission;
          reportData.Sections.Add(section);

          // MeasurementParamsDynRangeVoltagesLumiSens
          data = new Dictionary<string, string>();
          section = new ReportSection();
          // When the map has any entry, all five voltage and LED keys must be present, because
          // each indexer lookup throws KeyNotFoundException otherwise. With no entries the section
          // is not added at all.
          if (dynamicRange.Count() > 0)
          {
            data.Add(Vario_Instrument.REP_MeasurementParamsDynRangeVoltagesLumiSensLowGain, dynamicRange[InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens.LowVoltage]);
            data.Add(Vario_Instrument.REP_MeasurementParamsDynRangeVoltagesLumiSensMediumLowGain, dynamicRange[InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens.MediumVoltage]);
            data.Add(Vario_Instrument.REP_MeasurementParamsDynRangeVoltagesLumiSensMediumHighGain, dynamicRange[InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens.HighVoltage]);
            data.Add(Vario_Instrument.REP_MeasurementParamsDynRangeVoltagesLumiSensRefLed, dynamicRange[InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens.RefLedCurrent]);
            data.Add(Vario_Instrument.REP_MeasurementParamsDynRangeVoltagesLumiSensHomeOffset, dynamicRange[InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens.HomeOffset]);

            section.Data = data;
            section.SubHeader = Vario_Instrument.REP_MeasurementParamsDynRangeVoltagesLumiSens;
            reportData.Sections.Add(section);
          }
          break;
        
        // MechanicalElectronicsParams
        case ReportType.MechanicalElectronicsParams:
          // PlateMotors
          data = new Dictionary<string, string>();
          section = new ReportSection();
          Dictionary<InstrumentCmdParser.PlateMotors, string> plateMotors = MechAndElectParamsPlateMotors;
          // Plate motor values are written only when all thirteen are stored. Any other count
          // drops the block, along with the MechanicalElectronicsParams header it carries.
          if (plateMotors.Count() == 13)
          {
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateMotorsCalibratedX, plateMotors[InstrumentCmdParser.PlateMotors.CalibratedX]);
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateMotorsCalibratedY, plateMotors[InstrumentCmdParser.PlateMotors.CalibratedY]);
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateMotorsAlignX, plateMotors[InstrumentCmdParser.PlateMotors.AlignmentX]);
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateMotorsAlignY, plateMotors[InstrumentCmdParser.PlateMotors.AlignmentY]);
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateMotorsXOffsetTopPhotometricFluo, plateMotors[InstrumentCmdParser.PlateMotors.XOffsetTopPhotoMetricFluorometric]);
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateMotorsYOffsetTopPhotometricFluo, plateMotors[InstrumentCmdParser.PlateMotors.YOffsetTopPhotoMetricFluorometric]);
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateMotorsXOffsetBottomFluo, plateMotors[InstrumentCmdParser.PlateMotors.XOffsetBottomFluorometric]);
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateMotorsYOffsetBottomFluo, plateMotors[InstrumentCmdParser.PlateMotors.YOffsetBottomFluorometric]);
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateMotorsXMotorHomeSensorLumi, plateMotors[InstrumentCmdParser.PlateMotors.XMotorHomeSensorOffsetLumiSens]);
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateMotorsYMotorHomeSensorLumi, plateMotors[InstrumentCmdParser.PlateMotors.YMotorHomeSensorOffsetLumiSens]);
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateMotorsLumisensOffsetDate, plateMotors[InstrumentCmdParser.PlateMotors.LumiSensOffsetCalibrationDate]);
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateMotorsXPlateOutPos, plateMotors[InstrumentCmdParser.PlateMotors.XPlateOutPosAdjustment]);
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateMotorsYPlateOutPos, plateMotors[InstrumentCmdParser.PlateMotors.YPlateOutPosAdjustment]);

            section.Data = data;
            section.Header = Vario_Instrument.REP_MechanicalElectronicsParamsHeader;
            section.SubHeader = Vario_Instrument.REP_MechAndElectParamsPlateMotorsHeader;
            reportData.Sections.Add(section);
          }
          
          // GratingControlsOffset
          data = new Dictionary<string, string>();
          section = new ReportSection();
          Dictionary<InstrumentCmdParser.GratingControls, int> gratingOffsets = MechAndElectParamsGratingControlsOffset;
          // Offsets, home references and constants are three separate four-value blocks. Each
          // needs all four gratings and is dropped on its own if not.
          if (gratingOffsets.Count() == 4)
          {
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateGratingControlsExcitationGrating1Offset, gratingOffsets[InstrumentCmdParser.GratingControls.ExcitationGrating1].ToString());
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateGratingControlsExcitationGrating2Offset, gratingOffsets[InstrumentCmdParser.GratingControls.ExcitationGrating2].ToString());
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateGratingControlsEmissionGrating1Offset, gratingOffsets[InstrumentCmdParser.GratingControls.EmissionGrating1].ToString());
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateGratingControlsEmissionGrating2Offset, gratingOffsets[InstrumentCmdParser.GratingControls.EmissionGrating2].ToString());
            data.Add(" ", " "); // add empty row

            section.Data = data;
            section.SubHeader = Vario_Instrument.REP_MechAndElectParamsGratingControlsHeader;
            reportData.Sections.Add(section);
          }

          // GratingControlsHomeRef
          data = new Dictionary<string, string>();
          section = new ReportSection();
          Dictionary<InstrumentCmdParser.GratingControls, int> gratingHomeRef = MechAndElectParamsGratingControlsHomeReference;
          // Only the offset block sets the grating subheader. The home reference and constant
          // sections follow it without a subheader of their own.
          if (gratingHomeRef.Count() == 4)
          {
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateGratingControlsExcitationGrating1HomeRef, gratingHomeRef[InstrumentCmdParser.GratingControls.ExcitationGrating1].ToString());
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateGratingControlsExcitationGrating2HomeRef, gratingHomeRef[InstrumentCmdParser.GratingControls.ExcitationGrating2].ToString());
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateGratingControlsEmissionGrating1HomeRef, gratingHomeRef[InstrumentCmdParser.GratingControls.EmissionGrating1].ToString());
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateGratingControlsEmissionGrating2HomeRef, gratingHomeRef[InstrumentCmdParser.GratingControls.EmissionGrating2].ToString());
            data.Add(" ", " "); // add empty row

            section.Data = data;
            reportData.Sections.Add(section);
          }

          // GratingControlsConst
          data = new Dictionary<string, string>();
          section = new ReportSection();
          Dictionary<InstrumentCmdParser.GratingControls, float> gratingConst = MechAndElectParamsGratingControlsConst;
          if (gratingConst.Count() == 4)
          {
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateGratingControlsExcitationGrating1Const, gratingConst[InstrumentCmdParser.GratingControls.ExcitationGrating1].ToString());
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateGratingControlsExcitationGrating2Const, gratingConst[InstrumentCmdParser.GratingControls.ExcitationGrating2].ToString());
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateGratingControlsEmissionGrating1Const, gratingConst[InstrumentCmdParser.GratingControls.EmissionGrating1].ToString());
            data.Add(Vario_Instrument.REP_MechAndElectParamsPlateGratingControlsEmissionGrating2Const, gratingConst[InstrumentCmdParser.GratingControls.EmissionGrating2].ToString());

            section.Data = data;
            reportData.Sections.Add(section);
          }

          // TemperatureADOffsetsLimits
          data = new Dictionary<string, string>();
          section = new ReportSection();
          // Temperature AD offsets and limits are listed under their localized enum names. The
          // section is added even when the map is empty.
          foreach (KeyValuePair<InstrumentCmdParser.TemperatureADOffsetsLimits, int> element in MechAndElectParamsTemperatureADOffsetsLimits)
          {
            data.Add(resManager.GetString(element.Key.ToString()), element.Value.ToString());
          }
          section.Data = data;
          section.SubHeader = Vario_Instrument.REP_MechAndElectParamsTemperatureADOffsetLimitHeader;
          reportData.Sections.Add(section);

          // Position counter for the heating element loop. It places the subheader on the first
          // element and spacer rows between elements.
          int count = 0;
          // we should have here 3 heating elements
          foreach (KeyValuePair<InstrumentCmdParser.TemperatureElements, HeatingElementParameter> element in MechAndElectParamsHeatingElements)
          {
            data = new Dictionary<string, string>();
            section = new ReportSection();
            HeatingElementParameter parameter = element.Value;
            // Each of the three known elements gets five rows with its own labels. Any other key
            // leaves the map empty, but that section is still added and counted.
            switch (element.Key)
            {
              case InstrumentCmdParser.TemperatureElements.TrayTemperature:
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsTrayTemperature, parameter.Temperature.ToString());
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsTrayOffset, parameter.Offset.ToString());
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsTraySlope, parameter.Slope.ToString());
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsTraySlopeStart, parameter.SlopeStart.ToString());
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsTrayLastChanged, parameter.LastChange.ToString());
                break;

              case InstrumentCmdParser.TemperatureElements.LeftCeilingTemperature:
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsLeftCeilingTemperature, parameter.Temperature.ToString());
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsLeftCeilingOffset, parameter.Offset.ToString());
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsLeftCeilingSlope, parameter.Slope.ToString());
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsLeftCeilingSlopeStart, parameter.SlopeStart.ToString());
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsLeftCeilingLastChanged, parameter.LastChange.ToString());
                break;

              case InstrumentCmdParser.TemperatureElements.RightCeilingTemperature:
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsRightCeilingTemperature, parameter.Temperature.ToString());
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsRightCeilingOffset, parameter.Offset.ToString());
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsRightCeilingSlope, parameter.Slope.ToString());
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsRightCeilingSlopeStart, parameter.SlopeStart.ToString());
                data.Add(Vario_Instrument.REP_MechAndElectParamsHeatingElementsRightCeilingLastChanged, parameter.LastChange.ToString());
                break;
            }

            // Adds a spacer row after every element except the last. With three elements, count
            // runs 0, 1, 2 and the blank row is added at 0 and 1.
            if (count != MechAndElectParamsHeatingElements.Count() - 1)
            {
              data.Add(" ", " "); // add empty row
            }

            // Only the first heating element section carries the heating elements subheader.
            if (count == 0)
            {
              section.SubHeader = Vario_Instrument.REP_MechAndElectParamsHeatingElementsHeader;
            }

            section.Data = data;
            reportData.Sections.Add(section);

            count++;
          }

          // DefaultPlateParams
          data = new Dictionary<string, string>();
          section = new ReportSection();
          // Default plate parameters are listed under their localized enum names in stored order.
          // The section is added even when the map is empty.
          foreach (KeyValuePair<InstrumentCmdParser.DefaultPlateParams, string> element in MechAndElectParamsDefaultPlateParams)
          {
            data.Add(resManager.GetString(element.Key.ToString()), element.Value.ToString());
          }
          section.Data = data;
          section.SubHeader = Vario_Instrument.REP_MechAndElectParamsDefaultPlateParamsHeader;
          reportData.Sections.Add(section);
          break;
        
        // MeasurementGraphs
        case ReportType.MeasurementGraphs:
          // Every curve in this report goes into this one section, named by the localized name of
          // its curve type.
          section = new ReportSection();

          // GratingCurves                    
          foreach (KeyValuePair<InstrumentCmdParser.GratingCurveType, List<Tuple<int, float>>> elem in GratingCurves)
          {
            // X and Y lists are filled in step from the stored points, so XValues[i] and
            // YValues[i] always form one point, in the order the points were added.
            GraphData gratingCurve = new GraphData
                                         {
                                           XAxisTitle = Vario_Instrument.REP_GratingCurveXAxisTitle,
                                           YAxisTitle = Vario_Instrument.REP_GratingCurveYAxisTitle,
                                         };
            foreach (Tuple<int, float> tuple in elem.Value)
            {
              gratingCurve.XValues.Add(tuple.Item1);
              gratingCurve.YValues.Add(tuple.Item2);
            }
            section.GraphDatas.Add(resManager.GetString(elem.Key.ToString()), gratingCurve);
          }

          // ResCurves                        
          foreach (KeyValuePair<InstrumentCmdParser.RESCurveType, List<Tuple<uint, float>>> elem in ResCurves)
          {
            // The excitation spectrum curves use their own axis titles and unsigned X values, and
            // otherwise follow the grating curve pattern.
            GraphData resCurve = new GraphData
                                     {
                                       XAxisTitle = Vario_Instrument.REP_ExcitationSpectrumCurveXAxisTitle,
                                       YAxisTitle = Vario_Instrument.REP_ExcitationSpectrumCurveYAxisTitle,
                                     };
            foreach (Tuple<uint, float> tuple in elem.Value)
            {
              resCurve.XValues.Add(tuple.Item1);
              resCurve.YValues.Add(tuple.Item2);
            }
            section.GraphDatas.Add(resManager.GetString(elem.Key.ToString()), resCurve);
          }

          // LampOuput
          foreach (KeyValuePair<InstrumentCmdParser.LampOutputPowerWaveType, List<Tuple<uint, uint>>> elem in LampOutputPowerCurves)
          {
            // Lamp output points hold unsigned integers on both axes, unlike the other curves,
            // whose Y values are floats.
            GraphData lampOutput = new GraphData
                                       {
                                         XAxisTitle = Vario_Instrument.REP_LampOutputPowerCurveXAxisTitle,
                                         YAxisTitle = Vario_Instrument.REP_LampOutputPowerCurveYAxisTitle,
                                       };
            foreach (Tuple<uint, uint> tuple in elem.Value)
            {
              lampOutput.XValues.Add(tuple.Item1);
              lampOutput.YValues.Add(tuple.Item2);
            }
            section.GraphDatas.Add(resManager.GetString(elem.Key.ToString()), lampOutput);
          }

          // RFESCurves                        
          foreach (KeyValuePair<InstrumentCmdParser.RFESCurveType, List<Tuple<uint, float>>> elem in RFESCurves)
          {
            // The fluorescence emission curves follow the same pattern with their own axis titles.
            GraphData rfesCurve = new GraphData
                                      {
                                         XAxisTitle = Vario_Instrument.REP_RelaFluoroEmissionCurveXAxisTitle,
                                         YAxisTitle = Vario_Instrument.REP_RelaFluoroEmissionCurveYAxisTitle,
                                      };
            foreach (Tuple<uint, float> tuple in elem.Value)
            {
              rfesCurve.XValues.Add(tuple.Item1);
              rfesCurve.YValues.Add(tuple.Item2);
            }
            section.GraphDatas.Add(resManager.GetString(elem.Key.ToString()), rfesCurve);
          }

          // The PMT gain curve is always added, even with no points, and is named with a fixed
          // header instead of an enum name. Its Y axis is logarithmic in base 10.
          GraphData pmtCurve = new GraphData
                                     {
                                       XAxisTitle = Vario_Instrument.REP_PmtGainVsDacValueCurveXAxisTitle,
                                       YAxisTitle = Vario_Instrument.REP_PmtGainVsDacValueCurveYAxisTitle,
                                       YLogaritmic = true,
                                       YLogBase = 10.0
                                     };
          
          foreach (Tuple<uint, float> tuple in PmtGainVsPmtDacCurveData)
          {
            pmtCurve.XValues.Add(tuple.Item1);
            pmtCurve.YValues.Add(tuple.Item2);
          }
          section.GraphDatas.Add(Vario_Instrument.REP_PmtGainVsDacValueHeader, pmtCurve);
          
          // The MeasurementGraphs header is set only after all curves are added, on the single
          // section this case produces.
          section.Header = Vario_Instrument.REP_SectionMeasurementGraphs;
          reportData.Sections.Add(section);
          break;
      }

      return reportData;
    }    

    /// <summary>
    /// Stores or replaces the status for one check number. The tick defaults to 0 and is printed
    /// only for the CurrentTickCountItem entry, where it takes the place of the status.
    /// </summary>
    public void AddStartupCheck(int check, CheckStatus status, UInt64 tick = 0)
    {
      _startupChecks[check] = new Tuple<CheckStatus, ulong>(status, tick);
    }

    /// <summary>
    /// This is the only way to empty the startup checks, because ClearAllReportData does not call
    /// it.
    /// </summary>
    public void ClearStartupChecks()
    {
      _startupChecks.Clear();
    }

    /// <summary>
    /// Replaces any earlier value for the same motor, so each motor has one position.
    /// </summary>
    public void AddActualMotorPosSteps(InstrumentCmdParser.ActualMotorPosSteps motor, string value)
    {
      _actualMotorPosSteps[motor] = value;
    }

    public void ClearActualMotorPosSteps()
    {
      _actualMotorPosSteps.Clear();
    }

    public void AddErrorLog(UInt32 errorCode, DateTime dateWhenError, string description)
    {
      // The key pairs the current entry count, converted to UInt16, with the error code. The first
      // log gets index 0, the next 1, and numbering restarts at 0 after ClearErrorLogs. Once 65536
      // entries are stored, the conversion throws OverflowException.
      _errorLogs[new Tuple<UInt32, UInt32>(Convert.ToUInt16(_errorLogs.Count), errorCode)] = new Tuple<DateTime, string>(dateWhenError, description);
    }

    public void ClearErrorLogs()
    {
      _errorLogs.Clear();
    }

    public void AddMeasurementParamsADConverter(InstrumentCmdParser.MeasurementParamsADConverter parameter, string value)
    {
      // Overwrites by parameter. BuildData writes the AD converter block only when four parameters
      // are stored.
      _measurementParamsADConverter[parameter] = value;
    }
  
    public void ClearMeasurementParamsADConverter()
    {
      _measurementParamsADConverter.Clear();
    }

    public void AddMeasurementParamsADConverterSDmV(InstrumentCmdParser.MeasurementParamsADConverterSDmV parameter, float noise, float offset)
    {
      // Stores both numbers as one pair. BuildData prints the first with five decimals and the
      // second in default format.
      _measurementParamsADConverterSDmV[parameter] = new Tuple<float, float>(noise, offset);
    }

    public void ClearMeasurementParamsADConverterSDmV()
    {
      _measurementParamsADConverterSDmV.Clear();
    }

    public void AddMeasurementParamsFactoryCalibrationData(InstrumentCmdParser.MeasurementParamsFactoryCalibrationData parameter, string value)
    {
      // BuildData writes the factory calibration block only when three parameters are stored.
      _measurementParamsFactoryCalibrationData[parameter] = value;
    }

    public void ClearMeasurementParamsFactoryCalibrationData()
    {
      _measurementParamsFactoryCalibrationData.Clear();
    }

    public void AddMeasurementParamsBandwidthSelection(InstrumentCmdParser.MeasurementParamsBandwidthSelection selection, int value)
    {
      _measurementParamsBandwidthSelection[selection] = value;
    }

    public void ClearMeasurementParamsBandwidthSelection()
    {
      _measurementParamsBandwidthSelection.Clear();
    }

    public void AddMeasurementParamsDynRangeVoltagesEmission(InstrumentCmdParser.MeasurementParamsDynRangeVoltagesEmission gainRange, uint value)
    {
      _measurementParamsDynRangeVoltagesEmission[gainRange] = value;
    }

    public void ClearMeasurementParamsDynRangeVoltagesEmission()
    {
      _measurementParamsDynRangeVoltagesEmission.Clear();
    }

    public void AddMeasurementParamsDynRangeVoltagesLumiSens(InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens parameter, string value)
    {
      // Besides the voltages, this map supplies the luminometric calibration date to the factory
      // calibration block.
      _measurementParamsDynRangeVoltagesLumiSens[parameter] = value;
    }

    public void ClearMeasurementParamsDynRangeVoltagesLumiSens()
    {
      _measurementParamsDynRangeVoltagesLumiSens.Clear();
    }

    public void AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors parameter, string value)
    {
      // BuildData writes plate motors only when all thirteen parameters are stored.
      _mechAndElectParamsPlateMotors[parameter] = value;
    }

    public void ClearMechAndElectParamsPlateMotors()
    {
      _mechAndElectParamsPlateMotors.Clear();
    }

    public void AddMechAndElectParamsGratingControlsOffset(InstrumentCmdParser.GratingControls grating, int value)
    {
      // Each grating map needs all four gratings before BuildData writes its block.
      _mechAndElectParamsGratingControlsOffset[grating] = value;
    }

    public void AddMechAndElectParamsGratingControlsHomeReference(InstrumentCmdParser.GratingControls grating, int value)
    {
      _mechAndElectParamsGratingControlsHomeReference[grating] = value;
    }

    public void AddMechAndElectParamsGratingControlsConst(InstrumentCmdParser.GratingControls grating, float value)
    {
      _mechAndElectParamsGratingControlsConst[grating] = value;
    }

    /// <summary>
    /// Clears offsets, home references and constants together. The three grating maps have no
    /// separate clear methods.
    /// </summary>
    public void ClearMechAndElectParamsGratingControls()
    {
      _mechAndElectParamsGratingControlsOffset.Clear();
      _mechAndElectParamsGratingControlsHomeReference.Clear();
      _mechAndElectParamsGratingControlsConst.Clear();
    }

    public void AddMechAndElectTemperatureADOffsetsLimits(InstrumentCmdParser.TemperatureADOffsetsLimits parameter, int value)
    {
      _mechAndElectParamsTemperatureADOffsetsLimits[parameter] = value;
    }

    public void ClearMechAndElectTemperatureADOffsetsLimits()
    {
      _mechAndElectParamsTemperatureADOffsetsLimits.Clear();
    }

    public void AddMechAndElectHeatingElements(InstrumentCmdParser.TemperatureElements element, HeatingElementParameter value)
    {
      // Replaces any earlier parameters for the same element. Each stored element becomes one
      // report section.
      _mechAndElectParamsHeatingElements[element] = value;
    }

    public void ClearMechAndElectHeatingElements()
    {
      _mechAndElectParamsHeatingElements.Clear();
    }

    public void AddTemperatureDataElements(InstrumentCmdParser.TemperatureElements element, TemperatureRawData value)
    {
      _temperatureDataElements[element] = value;
    }

    public void ClearTemperatureDataElements()
    {
      _temperatureDataElements.Clear();
    }

    public void AddMechAndElectParamsDefaultPlateParams(InstrumentCmdParser.DefaultPlateParams parameter, string value)
    {
      _mechAndElectParamsDefaultPlateParams[parameter] = value;
    }

    public void ClearMechAndElectParamsDefaultPlateParams()
    {
      _mechAndElectParamsDefaultPlateParams.Clear();
    }
    
    public void AddResultScalingFactor(MeasureMethod method, float factor, DateTime dateWhenSet)
    {
      // Replaces the factor and its date for a method. Stored dispense and remote injection
      // entries are kept but never reported.
      _resultScalingFactors[method] = new Tuple<float, DateTime>(factor, dateWhenSet);
    }

    public void ClearResultScalingFactors()
    {
      _resultScalingFactors.Clear();
    }

    public void AddPmtVoltage(MeasureMethod method, uint voltage, DateTime dateWhenSet)
    {
      // Replaces the voltage and its date for a method. Dispense and remote injection entries are
      // filtered out when the table is built.
      _pmtVoltages[method] = new Tuple<uint, DateTime>(voltage, dateWhenSet);
    }

    public void ClearPmtVoltages()
    {
      _pmtVoltages.Clear();
    }

    /// <summary>
    /// Appends one point to the curve for this type, creating its list on the first point. Points
    /// are neither deduplicated nor sorted, so BuildData plots them in the order they arrive.
    /// </summary>
    public void AddGratingPosCalibCurvePoint(InstrumentCmdParser.GratingCurveType curveType, int xVal, float yVal)
    {
      if (!_gratingCurves.ContainsKey(curveType))
      {
        _gratingCurves[curveType] = new List<Tuple<int, float>>();
      }

      _gratingCurves[curveType].Add(new Tuple<int, float>(xVal, yVal));
    }

    /// <summary>
    /// Uses the same append-and-create pattern, with unsigned X values.
    /// </summary>
    public void AddRelativeExtSpectPoint(InstrumentCmdParser.RESCurveType curveType, uint xVal, float yVal)
    {
      if (!_resCurves.ContainsKey(curveType))
      {
        _resCurves[curveType] = new List<Tuple<uint, float>>();
      }

      _resCurves[curveType].Add(new Tuple<uint, float>(xVal, yVal));
    }

    /// <summary>
    /// Uses the same append-and-create pattern, with unsigned values on both axes.
    /// </summary>
    public void AddLampOutputPowerLevelPoint(InstrumentCmdParser.LampOutputPowerWaveType curveType, uint xVal, uint yVal)
    {
      if (!_lampOutputCurves.ContainsKey(curveType))
      {
        _lampOutputCurves[curveType] = new List<Tuple<uint, uint>>();
      }

      _lampOutputCurves[curveType].Add(new Tuple<uint, uint>(xVal, yVal));
    }

    /// <summary>
    /// Uses the same append-and-create pattern for the fluorescence emission curves.
    /// </summary>
    public void AddRelativeFluoroEmissionSpectResponse(InstrumentCmdParser.RFESCurveType curveType, uint xVal, float yVal)
    {
      if (!_rfesCurves.ContainsKey(curveType))
      {
        _rfesCurves[curveType] = new List<Tuple<uint, float>>();
      }
      
      _rfesCurves[curveType].Add(new Tuple<uint, float>(xVal, yVal));
    }
    
    /// <summary>
    /// Empties the curves, the PMT gain list and every parameter map. Startup checks, result
    /// scaling factors and FlashLampRelativeIntensity keep their values. The method is virtual so a
    /// derived builder can also clear its own data.
    /// </summary>
    public virtual void ClearAllReportData()
    {
      _gratingCurves.Clear();
      _resCurves.Clear();
      _lampOutputCurves.Clear();
      _rfesCurves.Clear();
      PmtGainVsPmtDacCurveData.Clear();
      ClearActualMotorPosSteps();
      ClearErrorLogs();
      ClearMeasurementParamsADConverter();
      ClearMeasurementParamsADConverterSDmV();
      ClearMeasurementParamsBandwidthSelection();
      ClearMeasurementParamsDynRangeVoltagesEmission();
      ClearMeasurementParamsDynRangeVoltagesLumiSens();
      ClearMeasurementParamsFactoryCalibrationData();
      ClearMechAndElectHeatingElements();
      ClearMechAndElectParamsDefaultPlateParams();
      ClearMechAndElectParamsGratingControls();
      ClearMechAndElectParamsPlateMotors();
      ClearMechAndElectTemperatureADOffsetsLimits();
      ClearPmtVoltages();
      ClearTemperatureDataElements();
    }
    #endregion
    
    #region Protected Methods
    /// <summary>
    /// Maps a startup check number to its localized name: 0 is the tick count and 1 to 30 are fixed
    /// checks. The method is virtual so a derived builder can rename checks or add more.
    /// </summary>
    protected virtual string GetLocalizedStartupCheckName(int item)
    {
      switch (item)
      {
        case CurrentTickCountItem:
          return Vario_Instrument.CurrentTickCount;
        case 1:
          return Vario_Instrument.PlateXDirection;
        case 2:
          return Vario_Instrument.PlateYDirection;
        case 3:
          return Vario_Instrument.ExcitationGrating1;
        case 4:
          return Vario_Instrument.ExcitationGrating2;
        case 5:
          return Vario_Instrument.EmissionGrating1;
        case 6:
          return Vario_Instrument.EmissionGrating2;
        case 7:
          return Vario_Instrument.ExcitationDiffractionOrderFilter;
        case 8:
          return Vario_Instrument.EmissionDiffractionOrderFilter;
        case 9:
          return Vario_Instrument.ExcitationPathSelector;
        case 10:
          return Vario_Instrument.EmissionPathSelector;
        case 11:
          return Vario_Instrument.NonVolatileMemory;
        case 12:
          return Vario_Instrument.TemperatureMeasurementElectronics;
        case 13:
          return Vario_Instrument.MeasurementBoardGainStepOffsets;
        case 14:
          return Vario_Instrument.MeasurementBoardBackgroundNoise;
        case 15:
          return Vario_Instrument.MeasurementBoardADReferenceVoltage;
        case 16:
          return Vario_Instrument.MeasurementBoardDACs;
        case 17:
          return Vario_Instrument.MeasurementBoardGainSteps;
        case 18:
          return Vario_Instrument.ExcitationBandwidthSelector;
        case 19:
          return Vario_Instrument.ExcitationBeamWidthSelector;
        case 20:
          return Vario_Instrument.FirstEmissionBandwidthSelector;
        case 21:
          return Vario_Instrument.SecondEmissionBandwidthSelector;
        case 22:
          return Vario_Instrument.XenonLampOperation;
        case 23:
          return Vario_Instrument.ReferenceDetectors;
        case 24:
          return Vario_Instrument.LuminoModuleFilterSelector;
        case 25:
          return Vario_Instrument.LuminoModuleAperturePlate;
        case 26:
          return Vario_Instrument.Dispensers;
        case 27:
          return Vario_Instrument.PlatePositionStartupCalibration;
        case 28:
          return Vario_Instrument.MeasureChannelsDarkOffset;
        case 29:
          return Vario_Instrument.DropShield;
        case 30:
          return Vario_Instrument.LuminoModuleReferenceLed;
      }

      // Any other number, such as 31 or a negative value, is formatted into the UnknownItem text
      // with the number as the argument.
      return String.Format(Vario_Instrument.UnknownItem, item);
    }
    #endregion    
  }
}
