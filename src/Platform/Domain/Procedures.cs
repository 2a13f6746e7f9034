namespace Brimerel.MIP.Platform.Domain
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Exports the listed report chapters, in list order.
    /// </summary>
    public class ExportReportProcedure : IInstrumentProcedure
    {
        public ExportReportProcedure()
        {
        }

        public ExportReportProcedure(IEnumerable<ReportType> reports)
        {
            Reports = reports;
        }

        public InstrumentAsyncProcedures Procedure { get; set; } = InstrumentAsyncProcedures.ExportInstrumentReport;

        public IEnumerable<ReportType> Reports { get; set; } = new List<ReportType>();
    }

    /// <summary>
    /// Washes the listed dispensers.
    /// </summary>
    public class WashProcedure : IInstrumentProcedure
    {
        public WashProcedure()
        {
        }

        public WashProcedure(IEnumerable<uint> dispensers, uint cycles, uint soakTime)
        {
            Dispensers = dispensers;
            Cycles = cycles;
            SoakTime = soakTime;
        }

        public InstrumentAsyncProcedures Procedure { get; set; } = InstrumentAsyncProcedures.Wash;

        public IEnumerable<uint> Dispensers { get; set; } = new List<uint>();

        public uint Cycles { get; set; }

        public uint SoakTime { get; set; }
    }

    /// <summary>
    /// Changes the default configuration of dispensers.
    /// </summary>
    public class UpdateDispenserConfigurationProcedure : IInstrumentProcedure
    {
        public UpdateDispenserConfigurationProcedure()
        {
        }

        public UpdateDispenserConfigurationProcedure(List<DispenserConfigurations> configurations)
        {
            Configurations = configurations;
        }

        public InstrumentAsyncProcedures Procedure { get; set; } = InstrumentAsyncProcedures.UpdateDispenserConfiguration;

        public List<DispenserConfigurations> Configurations { get; set; } = new List<DispenserConfigurations>();
    }

    /// <summary>
    /// Aligns the lumino module on a plate.
    /// </summary>
    public class AlignLuminoModuleProcedure : IInstrumentProcedure
    {
        public AlignLuminoModuleProcedure()
        {
        }

        public AlignLuminoModuleProcedure(PlateTemplate plate)
        {
            Plate = plate;
        }

        public InstrumentAsyncProcedures Procedure { get; set; } = InstrumentAsyncProcedures.AlignLuminoModule;

        public PlateTemplate Plate { get; set; }
    }

    /// <summary>
    /// Calibrates the lumino module with the given serial number.
    /// </summary>
    public class CalibrateLuminoModuleProcedure : IInstrumentProcedure
    {
        public CalibrateLuminoModuleProcedure()
        {
        }

        public CalibrateLuminoModuleProcedure(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public InstrumentAsyncProcedures Procedure { get; set; } = InstrumentAsyncProcedures.CalibrateLuminoModule;

        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// Sets the lumino module's result scaling factor.
    /// </summary>
    public class LuminoScalingFactorProcedure : IInstrumentProcedure
    {
        public LuminoScalingFactorProcedure()
        {
        }

        public LuminoScalingFactorProcedure(float scalingFactor)
        {
            ScalingFactor = scalingFactor;
        }

        public InstrumentAsyncProcedures Procedure { get; set; } = InstrumentAsyncProcedures.SetLuminoScalingFactor;

        public float ScalingFactor { get; set; }
    }

    /// <summary>
    /// Deletes and then adds or changes luminometric filters.
    /// </summary>
    public class DefineFiltersProcedure : IInstrumentProcedure
    {
        public InstrumentAsyncProcedures Procedure { get; set; } = InstrumentAsyncProcedures.DefineLuminometricFilters;

        public IEnumerable<FilterDefinition> Deleted { get; set; } = new List<FilterDefinition>();

        public IEnumerable<FilterDefinition> Added { get; set; } = new List<FilterDefinition>();
    }

    /// <summary>
    /// A luminometric filter to define or delete.
    /// </summary>
    public class FilterDefinition
    {
        public uint FilterPosition { get; set; }

        public uint Wavelength { get; set; }

        public uint Bandwidth { get; set; }

        public string Description { get; set; }

        public DateTime TimeStamp { get; set; }
    }

    /// <summary>
    /// Updates the incubator set temperature (tenths of a degree) or the auto-prime setting, as Procedure says.
    /// </summary>
    public class ExtraDataUpdateProcedure : IInstrumentProcedure
    {
        public InstrumentAsyncProcedures Procedure { get; set; }

        public int IncubatorSetTemperature { get; set; }

        public AutoPrimeVolume AutoPrimeSetting { get; set; }
    }

    /// <summary>
    /// Moves one instrument stepper to a position.
    /// </summary>
    public class PositionStepperProcedure : IInstrumentProcedure
    {
        public InstrumentAsyncProcedures Procedure { get; set; } = InstrumentAsyncProcedures.PositionStepper;

        public int Stepper { get; set; }

        public int Pos { get; set; }
    }

    /// <summary>
    /// Runs the checks asked for before a protocol is executed.
    /// </summary>
    public class PreExecutionCheckProcedure : IInstrumentProcedure
    {
        public InstrumentAsyncProcedures Procedure { get; set; } = InstrumentAsyncProcedures.PreExecutionChecks;

        public PreExecutionCheckRequest Request { get; set; } = new PreExecutionCheckRequest();
    }

    /// <summary>
    /// What a pre-execution check asks the instrument; SettleDelay is in centiseconds.
    /// </summary>
    public class PreExecutionCheckRequest
    {
        public bool AskMeasurementMethods { get; set; }

        public bool CheckPlateSensing { get; set; }

        public bool SetPlateMoveParameters { get; set; }

        public uint PlateAcceleration { get; set; }

        public uint SettleDelay { get; set; }

        public bool AskTrayCode { get; set; }

        public bool AskLuminoModuleReport { get; set; }

        public bool AskLuminoFilters { get; set; }

        public bool AskDispenserReport { get; set; }

        public bool AskPrimedDispensers { get; set; }

        public bool AskTemperature { get; set; }
    }
}
