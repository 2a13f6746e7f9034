namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    /// <summary>
    /// List of supported report contracts
    /// </summary>
    public enum Reports
    {
        /// <summary>
        /// Instrument serial number.
        /// </summary>
        InstrumentSerialNumber = 0,

        /// <summary>
        /// Dispenser configuration.
        /// </summary>
        CurrentDispenserParameters = 1,

        /// <summary>
        /// Instrument's name.
        /// </summary>
        InstrumentName = 2,

        /// <summary>
        /// Instrument's MAC address
        /// </summary>
        LANHardwareAddress = 3,

        // Mechanical & Electrical /////////////////////////////////////////////

        /// <summary>
        /// Instrument's result scaling factors.
        /// </summary>
        ResultScalingFactors = 4,

        /// <summary>
        /// Default PMT's configuration.
        /// This contract is used by the instrument plug-ins to get the information where the instrument
        /// is not connected.
        /// </summary>
        DefaultPMTvoltages = 5,

        /// <summary>
        /// List of default micro plate coordinates.
        /// This contract is used by the instrument plug-ins to get the information where the instrument
        /// is not connected.
        /// </summary>
        MechAndElectParamsDefaultPlateParams = 6,

        /// <summary>
        /// Instrument's temperature control unit (TCU) parameters.
        /// </summary>
        TemperatureControlParameters = 7,

        /// <summary>
        /// List of user filters available for luminescence measurements.
        /// </summary>
        LuminometricUserFilters = 8,

        /// <summary>
        /// Micro plate robot arm maximum acceleration and velocity curves.
        /// </summary>
        MechAndElectParamsPlateMotors = 9,

        /// <summary>
        /// Motors controlling monochromators center wavelength.
        /// </summary>
        MechAndElectParamsGratingControlsOffset = 10,

        /// <summary>
        /// Calibration factors for monochromators center wavelength.
        /// </summary>
        MechAndElectParamsGratingControlsHomeReference = 11,

        /// <summary>
        /// List of main monochromators configurations.
        /// </summary>
        MechAndElectParamsGratingControlsConst = 12,

        /// <summary>
        /// The number given to each entry is its identity, so it must stay fixed. Values 13 to 16
        /// are not listed, and a new entry placed here must not reuse a number already in the list.
        /// </summary>
        RelativeFluorometricEmissionSpectralResponse = 17,

        /// <summary>
        /// PMT's gain values as a function of dac values.
        /// </summary>
        PmtGainVsDacValue = 18,

        /// <summary>
        /// These entries carry only their explicit numbers. Their order in the file does not decide
        /// their values, so the numbers are what keep them stable.
        /// </summary>
        ReferencePhotodiodeSpectral = 19,
        AvailableMeasurementMethods = 20,
        MeasurementParamsADConverter = 21,
        GratingPositionCalibrationCurves = 22,
        ActualMotorPosSteps = 23,
        StartupStatus = 24,

        /// <summary>
        /// Data used during the instrument's factory calibration.
        /// This report is only available if instrument calibration has been carried out.
        /// </summary>
        MeasurementParamsFactoryCalibrationData = 25,

        /// <summary>
        /// Hardware test mode operation: temperature control subassembly AD offsets and limits.
        /// </summary>
        MechAndElectParamsTemperatureADOffsetsAndLimits = 26,

        /// <summary>
        /// Same rule as the entries above: each value is set explicitly, from 27 to 31 in a row.
        /// </summary>
        FlashLampRelativeIntensity = 27,
        PMTLinearityCorrection = 28,
        MeasurementParamsBandwidthSelection = 29,
        ExpandedDynamicRangeVoltages = 30,
        PrimedDispensers = 31,
        /// <summary>
        /// Values 32 to 34 are not listed. This entry is numbered 35 explicitly rather than
        /// following on from 31, so moving or removing earlier entries never renumbers it.
        /// </summary>
        RelativeExcitationSpectrumCurves = 35,
        LampOutputPowerLevelCurves = 36,
        LuminoModuleReport = 37,
        MeasurementParamsADConverterSDmV = 38,

        /// <summary>
        /// Get current dispenser measure settings.
        /// </summary>
        CurrentMeasureSettings = 39,

        /// <summary>
        /// Value 40 is not listed. The list jumps from 39 to 41, so adding an entry without an
        /// explicit number would take the next value after the one above it and could collide with
        /// an existing number.
        /// </summary>
        LastSuccessFactoryCalibrationPhase = 41,

        /// <summary>
        /// Get sub-module diagnostic data.
        /// </summary>
        SubModuleInformation = 42,

        /// <summary>
        /// Explicit values 43 and 44 sit between documented entries, and each must stay unchanged.
        /// </summary>
        FlashDarkCorrections = 43,
        AlphaScreenLEDCurrent = 44,

        /// <summary>
        /// Hardware test mode operation: diagnostic of the last eight
        /// signal / reference AD conversions.
        /// </summary>
        LastEightADConversions = 45,

        /// <summary>
        /// This report shows instrument detected options.
        /// The rebuilt process must keep the past dispensers configuration.
        /// This is the rebuilt step to get this information.
        /// </summary>
        DetectedConfiguration = 46,

        /// <summary>
        /// Values 47 and 48 are not listed. The trailing comma lets a new entry be appended here,
        /// but it must be given a number not used above.
        /// </summary>
        GasControlParameters = 49,
    }
}
