namespace Brimerel.MIP.Platform.Domain
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The instrument as the domain model keeps it.
    /// </summary>
    public class Instrument
    {
        public Guid Id { get; set; }

        public InstrumentType InstrumentType { get; set; }

        public string SerialNumber { get; set; }

        public short MajorVersion { get; set; }

        public short MinorVersion { get; set; }

        public short Build { get; set; }

        public AutoPrimeVolume AutoPrimeSetting { get; set; }

        public int IncubatorSetTemperature { get; set; } = int.MinValue;

        public ICollection<InstrumentModule> InstrumentModules { get; set; } = new List<InstrumentModule>();

        public ExtraInstrumentSettings ExtraSettings { get; private set; }

        public void UpdateExtraSettings(ExtraInstrumentSettings settings)
        {
            ExtraSettings = settings;
        }
    }

    /// <summary>
    /// Identifies a kind of instrument.
    /// </summary>
    public class InstrumentType
    {
        public string Identifier { get; set; }
    }

    /// <summary>
    /// The known instrument type identifiers.
    /// </summary>
    public static class InstrumentIdentification
    {
        public const string VARIOSKAN_FLASH_ID = "VarioskanFlash";

        public static InstrumentType GetInstrumentType(string identifier)
        {
            return new InstrumentType { Identifier = identifier };
        }
    }

    /// <summary>
    /// Settings of the instrument kept beside its modules.
    /// </summary>
    public class ExtraInstrumentSettings
    {
        public float LuminoScalingFactory { get; set; }

        public DateTime LuminoAlignmentDate { get; set; }
    }

    /// <summary>
    /// One module of an instrument: plate handling, incubator, optics or a dispenser.
    /// </summary>
    public class InstrumentModule
    {
        public Guid Id { get; set; }

        public InstrumentModuleType InstrumentModuleType { get; set; }

        public string Name { get; set; }

        public string SerialNumber { get; set; }

        public DateTime? CalibrationDate { get; set; }

        public MeasurementTechnologyTypes MeasurementTechnologyTypes { get; set; }

        public MeasurementMethods MeasurementMethods { get; set; }

        public PlateAdapter PlateAdapter { get; set; }

        public ICollection<FilterContainer> FilterContainers { get; set; } = new List<FilterContainer>();

        public int Dispenser { get; set; }

        public int Slope { get; set; }

        public int StartSpeed { get; set; }

        public int TopSpeed { get; set; }

        public int AspirateSpeed { get; set; }

        public int CutOffSpeed { get; set; }

        public int SyringeSize { get; set; }

        public int TipType { get; set; }

        public InstrumentTipPosition TipPosition { get; set; }

        public int PullBackVolume { get; set; }

        public DateTime WhenSet { get; set; }
    }

    /// <summary>
    /// A holder of filters in an optics module.
    /// </summary>
    public class FilterContainer
    {
        public Guid Id { get; set; }

        public FilterContainerType Type { get; set; }

        public FilterContainerShape Shape { get; set; }

        public int NumSlots { get; set; }

        public ICollection<Filter> Filters { get; set; } = new List<Filter>();
    }

    /// <summary>
    /// An optical filter in a filter container slot.
    /// </summary>
    public class Filter
    {
        public Guid Id { get; set; }

        public int Position { get; set; }

        public string Name { get; set; }

        public int Wavelength { get; set; }

        public int Bandwidth { get; set; }

        public DateTime InstallationDate { get; set; }
    }

    /// <summary>
    /// The plate adapter in the plate carrier.
    /// </summary>
    public class PlateAdapter
    {
        public int Number { get; set; }
    }

    /// <summary>
    /// Geometry of a plate, in millimetres.
    /// </summary>
    public class PlateTemplate
    {
        public decimal WellA1PositionX { get; set; }

        public decimal WellA1PositionY { get; set; }

        public decimal WellSpacing { get; set; }
    }

    /// <summary>
    /// One startup check and its result.
    /// </summary>
    public class StartupCheckItem
    {
        public StartupCheckItem(int id, CheckStatus status)
        {
            Id = id;
            Status = status;
        }

        public int Id { get; }

        public CheckStatus Status { get; set; }

        public string Description { get; set; }
    }
}
