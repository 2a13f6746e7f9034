namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// The instrument commands; each maps to the three-letter code the reader takes.
    /// </summary>
    public enum CommandType
    {
        None,
        PlateIn,
        PlateOut,
        Measure,
        SetParameters,
        SelectMeasurePoints,
        DefinePlate,
        SelectFilters,
        Calibrate,
        ErrorAcknowledge,
        SelectBandwidth,
        GetReport,
        ReadData,
        GetParameters,
        PutParameters,
        SetPMTVoltage,
        SetTime,
        SetTemperature,
        PlateTrayCode,
        PlateHeightSensing,
        Shake,
        WaitTimer,
        Dispense,
        DispenseMeasure,
        AbortDispenser,
        LuminoModuleCalibration,
        SetNonVolatileParameters,
        LuminoModuleAlign,
        Log,
        LogFilter,
        Empty,
        Prime,
        Wash,
        Version,
        CheckErrors,
        PositionInstrumentStepper,
        RequestLog,
        GasTransferated,
    }

    /// <summary>
    /// Measurement methods; the numbers are the reader's method codes and the names are resource keys.
    /// </summary>
    public enum MeasureMethod
    {
        Photometric = 1,
        FluorometricAbovePlate = 2,
        FluorometricBelowPlate = 3,
        LuminometricUsingFluoroEmissionOptics = 4,
        LuminometricUsingLuminoOptics = 5,
        TRF_AbovePlate = 6,
        TRF_BelowPlate = 7,
        TRF_UsingLuminoOptics = 8,
        TRFDecay_AbovePlate = 9,
        TRFDecay_BelowPlate = 10,
        TRFDecay_UsingLuminoOptics = 11,
        Polarisation = 12,
        AlphaScreen = 13,
        Dispense1 = 14,
        Dispense2 = 15,
        Dispense3 = 16,
        RemoteInjection = 17,
        Endpoint = 18,
        CavityEndpoint = 19,
        MeasureWhileMoving = 20,
    }

    /// <summary>
    /// Result of a startup check.
    /// </summary>
    public enum CheckStatus
    {
        NONE,
        OK,
        WARNING,
        FAILURE,
        Ignored,
        Absent,
        NotChecked,
    }

    /// <summary>
    /// Where a dispenser tip sits.
    /// </summary>
    public enum InstrumentTipPosition
    {
        None,
        AbovePlate,
        BelowPlateRight,
        BelowPlateLeft,
        Unknown,
        PositionSensingOffDefaultAbovePlate,
        PositionSensingOffDefaultBelowPlateRight,
        PositionSensingOffDefaultBelowPlateLeft,
    }
}
