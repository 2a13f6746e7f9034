namespace Brimerel.MIP.Platform.Domain
{
    using System;

    /// <summary>
    /// Automatic tip-priming volume; the number is the code sent to the reader for a syringe under 2500.
    /// </summary>
    public enum AutoPrimeVolume
    {
        PrimeVol_None = 0,
        PrimeVol_150ul = 1,
        PrimeVol_300ul = 2,
        PrimeVol_500ul = 3,
        PrimeVol_700ul = 4,
        PrimeVol_800ul_less_2500 = 5,
        PrimeVol_900ul_less_2500 = 6,
        PrimeVol_1100ul_less_2500 = 7,
        PrimeVol_1300ul_less_2500 = 8,
        PrimeVol_1500ul_less_2500 = 9,
        PrimeVol_1700ul_less_2500 = 10,
    }

    /// <summary>
    /// Shape of a filter container.
    /// </summary>
    public enum FilterContainerShape
    {
        Flat,
    }

    /// <summary>
    /// Kind of a filter container.
    /// </summary>
    public enum FilterContainerType
    {
        Slot,
    }

    /// <summary>
    /// The service procedures the instrument runs on request.
    /// </summary>
    public enum InstrumentAsyncProcedures
    {
        ExportInstrumentReport,
        Prime,
        Empty,
        Wash,
        SetDispenserSpeed,
        UpdateDispenserConfiguration,
        DefineLuminometricFilters,
        AlignLuminoModule,
        CalibrateLuminoModule,
        SetLuminoScalingFactor,
        UpdateInstrumentTemperature,
        UpdateInstrumentAutoPrime,
        PositionStepper,
        PreExecutionChecks,
    }

    /// <summary>
    /// Whether the driver supports the instrument's firmware.
    /// </summary>
    public enum InstrumentCompatibility
    {
        Supported,
        DeprecatedFirmware,
        Unsupported,
    }

    /// <summary>
    /// Kind of an instrument module.
    /// </summary>
    public enum InstrumentModuleType
    {
        PlateHandling,
        Incubatior,
        TopOptics,
        DispenseHandling,
    }

    /// <summary>
    /// Measurement methods an optics module offers.
    /// </summary>
    [Flags]
    public enum MeasurementMethods
    {
        None = 0,
        Abs = 1,
        Fl = 2,
        UV = 4,
        Lum = 8,
        FlBottom = 16,
        UVBottom = 32,
        FABottomRead680 = 64,
        LumiSens = 128,
    }

    /// <summary>
    /// Measurement technologies an optics module offers.
    /// </summary>
    [Flags]
    public enum MeasurementTechnologyTypes
    {
        None = 0,
        Abs = 1,
        Fl = 2,
        UV = 4,
        Lum = 8,
        LumiSens = 16,
    }

    /// <summary>
    /// Kind of a run-log message.
    /// </summary>
    public enum MessageType
    {
        InstrumentTemperatureChanged,
        InstrumentGasExchange,
        DispenseTipAction,
    }

    /// <summary>
    /// Plate template kinds.
    /// </summary>
    public enum PlateTemplateType
    {
        MicroWell96,
    }

    /// <summary>
    /// Chapters of an instrument report.
    /// </summary>
    public enum ReportType
    {
        BackupReport = 0,
        General = 1,
        StartupInitialization = 2,
        InstrumentErrorLog = 3,
        MeasurementParams = 4,
        Preface = 5,
        ActualMotorPosSteps = 6,
        MechanicalElectronicsParams = 7,
        MeasurementGraphs = 8,
    }

    /// <summary>
    /// Severity of a run-log message.
    /// </summary>
    public enum Severity
    {
        Information,
        Warning,
    }
}
