namespace Brimerel.MIP.Reader.Domain
{
    using System;
    using System.Collections.Generic;
    using Brimerel.MIP.Platform.Domain;

    /// <summary>A kinetic loop: the steps inside it are repeated LoopCount times, one pass every IterationInterval.</summary>
    public interface IKineticLoopStep
    {
        /// <summary>Gets the number of passes.</summary>
        int? LoopCount { get; }

        /// <summary>Gets the time from the start of one pass to the start of the next.</summary>
        TimeSpan? IterationInterval { get; }
    }

    /// <summary>An excitation/emission wavelength pair, with the TRF delay and integration time used for it.</summary>
    public class ExEmWavelength
    {
        /// <summary>Gets or sets the excitation wavelength in nm.</summary>
        public int ExcitationWavelength { get; set; }

        /// <summary>Gets or sets the emission wavelength in nm.</summary>
        public int EmissionWavelength { get; set; }

        /// <summary>Gets or sets the TRF delay after the flash in microseconds (TRF only).</summary>
        public int Delay { get; set; }

        /// <summary>Gets or sets the TRF integration time in microseconds (TRF only).</summary>
        public int Integration { get; set; }
    }

    /// <summary>One wavelength of a photometric or luminometric measurement.</summary>
    public class SingleWavelength
    {
        /// <summary>Gets or sets the wavelength in nm.</summary>
        public int Wavelength { get; set; }
    }

    /// <summary>A filter of the luminometric module: its position in the filter selector and its wavelength.</summary>
    public class LuminoFilter
    {
        /// <summary>Gets or sets the filter position; 0 stands for "no filter".</summary>
        public int FilterPosition { get; set; }

        /// <summary>Gets or sets the wavelength of the filter in nm.</summary>
        public int Wavelength { get; set; }
    }

    /// <summary>Conversions of the step times to the instrument's centiseconds.</summary>
    internal static class StepTime
    {
        /// <summary>Whole centiseconds of a time, the fraction cut off (1.25 s gives 125); an unset time gives 0.</summary>
        public static int ToCentiseconds(TimeSpan? time)
        {
            return time.HasValue ? (int)(time.Value.Ticks / TimeSpan.TicksPerMillisecond / 10) : 0;
        }
    }

    /// <summary>Base of every plate measurement step: the timing, grouping and multipoint settings all measurements share.</summary>
    public abstract class MeasurementStep : IProtocolStep
    {
        private static readonly bool[,] SinglePointGrid = { { true } };

        /// <summary>Initializes a new instance of the <see cref="MeasurementStep"/> class with a new id.</summary>
        protected MeasurementStep(StepType type)
        {
            Id = Guid.NewGuid();
            Type = type;
        }

        /// <summary>Gets or sets the step id.</summary>
        public Guid Id { get; set; }

        /// <summary>Gets or sets the step type.</summary>
        public StepType Type { get; set; }

        /// <summary>Gets or sets a value indicating whether several points are measured in each well.</summary>
        public bool IsMultipoint { get; set; }

        /// <summary>
        /// Gets or sets the point grids of a multipoint measurement, indexed [x, y]; true marks a
        /// point to measure. The grid size is the plate's well diameter point count.
        /// </summary>
        public List<bool[,]> WellPointGrids { get; set; } = new List<bool[,]>();

        /// <summary>Gets or sets whether a single-point fluorometric read is spread over points emulating the FluoroSpot spot size.</summary>
        public bool? IsFluoroSpotEquivalentMeasurement { get; set; }

        /// <summary>Gets or sets the number of wells measured as one group, if the step sets one.</summary>
        public int? MeasureGroupSize { get; set; }

        /// <summary>Gets or sets the time from the start of one group to the start of the next.</summary>
        public TimeSpan? GroupInterval { get; set; }

        /// <summary>Gets or sets the wait before the measurement starts.</summary>
        public TimeSpan? LagTime { get; set; }

        /// <summary>Gets or sets the time between two wavelengths (filters) in one well.</summary>
        public TimeSpan? FilterInterval { get; set; }

        /// <summary>Gets or sets the measuring time per point.</summary>
        public TimeSpan? SamplingTime { get; set; }

        /// <summary>
        /// Returns the point grid at the index, [x, y]. A single-point step, or an index without
        /// a grid, gives the one-point grid { { true } }.
        /// </summary>
        public bool[,] GetTwoDimensionalWellPointGrid(int index)
        {
            if (IsMultipoint && WellPointGrids != null && index >= 0 && index < WellPointGrids.Count && WellPointGrids[index] != null)
            {
                return WellPointGrids[index];
            }

            return (bool[,])SinglePointGrid.Clone();
        }
    }

    /// <summary>Base of fluorometric intensity measurements.</summary>
    public abstract class FluorometricMeasurementStep : MeasurementStep
    {
        /// <summary>Initializes a new instance of the <see cref="FluorometricMeasurementStep"/> class.</summary>
        protected FluorometricMeasurementStep(StepType type)
            : base(type)
        {
        }

        /// <summary>Gets or sets the side of the plate that is read.</summary>
        public ReadingType Reading { get; set; } = ReadingType.Top;

        /// <summary>Gets or sets the excitation bandwidth.</summary>
        public BandwidthSelection ExcitationBandwidth { get; set; } = BandwidthSelection.Normal;

        /// <summary>Gets or sets the emission bandwidth.</summary>
        public BandwidthSelection EmissionBandwidth { get; set; } = BandwidthSelection.Normal;

        /// <summary>Gets or sets the PMT dynamic range; Extended lets the instrument choose.</summary>
        public DynamicRangeType DynamicRange { get; set; } = DynamicRangeType.Extended;
    }

    /// <summary>Fluorometric measurement at one or more excitation/emission pairs.</summary>
    public class FluorometricMultiWLMeasurementStep : FluorometricMeasurementStep
    {
        /// <summary>Initializes a new instance of the <see cref="FluorometricMultiWLMeasurementStep"/> class.</summary>
        public FluorometricMultiWLMeasurementStep()
            : base(StepType.FluorescenceMultiWavelength)
        {
        }

        /// <summary>Gets or sets the wavelength pairs, in measuring order.</summary>
        public List<ExEmWavelength> Wavelengths { get; set; } = new List<ExEmWavelength>();

        /// <summary>Returns <see cref="Wavelengths"/>.</summary>
        public IEnumerable<ExEmWavelength> GetWavelengths()
        {
            return Wavelengths;
        }
    }

    /// <summary>Fluorometric spectrum scanning one side while the other stays at FixedWavelength.</summary>
    /// <remarks>
    /// FixedWavelengthType names the side that stays at FixedWavelength; the other side is scanned
    /// from StartWavelength to EndWavelength in StepSize steps: Emission scans the excitation,
    /// Excitation scans the emission.
    /// </remarks>
    public class FluorometricSpectrumMeasurementStep : FluorometricMeasurementStep
    {
        /// <summary>Initializes a new instance of the <see cref="FluorometricSpectrumMeasurementStep"/> class.</summary>
        public FluorometricSpectrumMeasurementStep()
            : base(StepType.FluorescenceSpectrum)
        {
        }

        /// <summary>Gets or sets the fixed side (see the class summary).</summary>
        public WavelengthType FixedWavelengthType { get; set; }

        /// <summary>Gets or sets the wavelength of the side that is not scanned, in nm.</summary>
        public int? FixedWavelength { get; set; }

        /// <summary>Gets or sets the first scanned wavelength in nm.</summary>
        public int? StartWavelength { get; set; }

        /// <summary>Gets or sets the last scanned wavelength in nm.</summary>
        public int? EndWavelength { get; set; }

        /// <summary>Gets or sets the scan step in nm.</summary>
        public int? StepSize { get; set; }
    }

    /// <summary>Luminometric measurement, through the luminometric module (normal or with filters) or by photon counting at wavelengths.</summary>
    public class LuminometricMeasurementStep : MeasurementStep
    {
        /// <summary>Initializes a new instance of the <see cref="LuminometricMeasurementStep"/> class.</summary>
        public LuminometricMeasurementStep()
            : base(StepType.Luminescence)
        {
        }

        /// <summary>Gets or sets a value indicating whether the module measures without filters.</summary>
        public bool Normal { get; set; }

        /// <summary>Gets or sets the module filters to measure through (used when not Normal).</summary>
        public List<LuminoFilter> Filters { get; set; } = new List<LuminoFilter>();

        /// <summary>Gets or sets the wavelengths measured without the module.</summary>
        public List<SingleWavelength> Wavelengths { get; set; } = new List<SingleWavelength>();

        /// <summary>Gets or sets the PMT dynamic range used without the module.</summary>
        public DynamicRangeType DynamicRange { get; set; } = DynamicRangeType.Extended;

        /// <summary>Gets or sets the dynamic range of the luminometric module.</summary>
        public LuminometricDynamicRangeType LuminoModuleDynamicRange { get; set; } = LuminometricDynamicRangeType.Extended;

        /// <summary>Returns <see cref="Filters"/>.</summary>
        public IEnumerable<LuminoFilter> GetFilters()
        {
            return Filters;
        }

        /// <summary>Returns <see cref="Wavelengths"/>.</summary>
        public IEnumerable<SingleWavelength> GetWavelengths()
        {
            return Wavelengths;
        }
    }

    /// <summary>Luminometric spectrum from StartWavelength to EndWavelength in StepSize steps.</summary>
    public class LuminometricSpectrumMeasurementStep : MeasurementStep
    {
        /// <summary>Initializes a new instance of the <see cref="LuminometricSpectrumMeasurementStep"/> class.</summary>
        public LuminometricSpectrumMeasurementStep()
            : base(StepType.LuminescenceSpectrum)
        {
        }

        /// <summary>Gets or sets the PMT dynamic range.</summary>
        public DynamicRangeType DynamicRange { get; set; } = DynamicRangeType.Extended;

        /// <summary>Gets or sets the first wavelength in nm.</summary>
        public int? StartWavelength { get; set; }

        /// <summary>Gets or sets the last wavelength in nm.</summary>
        public int? EndWavelength { get; set; }

        /// <summary>Gets or sets the scan step in nm.</summary>
        public int? StepSize { get; set; }
    }

    /// <summary>Absorbance measurement at one or more wavelengths.</summary>
    public class PhotometricMultiWavelengthMeasurementStep : MeasurementStep
    {
        /// <summary>Initializes a new instance of the <see cref="PhotometricMultiWavelengthMeasurementStep"/> class.</summary>
        public PhotometricMultiWavelengthMeasurementStep()
            : base(StepType.Absorbance)
        {
        }

        /// <summary>Gets or sets the wavelengths, in measuring order.</summary>
        public List<SingleWavelength> Wavelengths { get; set; } = new List<SingleWavelength>();

        /// <summary>Returns <see cref="Wavelengths"/>.</summary>
        public IEnumerable<SingleWavelength> GetWavelengths()
        {
            return Wavelengths;
        }
    }

    /// <summary>Absorbance spectrum from StartWavelength to EndWavelength in StepSize steps.</summary>
    public class PhotometricSpectrumMeasurementStep : MeasurementStep
    {
        /// <summary>Initializes a new instance of the <see cref="PhotometricSpectrumMeasurementStep"/> class.</summary>
        public PhotometricSpectrumMeasurementStep()
            : base(StepType.AbsorbanceSpectrum)
        {
        }

        /// <summary>Gets or sets the first wavelength in nm.</summary>
        public int? StartWavelength { get; set; }

        /// <summary>Gets or sets the last wavelength in nm.</summary>
        public int? EndWavelength { get; set; }

        /// <summary>Gets or sets the scan step in nm.</summary>
        public int? StepSize { get; set; }
    }

    /// <summary>Base of time-resolved fluorometric measurements.</summary>
    public abstract class TRFMeasurementStep : MeasurementStep
    {
        /// <summary>Initializes a new instance of the <see cref="TRFMeasurementStep"/> class.</summary>
        protected TRFMeasurementStep(StepType type)
            : base(type)
        {
        }

        /// <summary>Gets or sets the side of the plate that is read.</summary>
        public ReadingType Reading { get; set; } = ReadingType.Top;

        /// <summary>Gets or sets the excitation bandwidth.</summary>
        public BandwidthSelection ExcitationBandwidth { get; set; } = BandwidthSelection.Normal;

        /// <summary>Gets or sets the emission bandwidth.</summary>
        public BandwidthSelection EmissionBandwidth { get; set; } = BandwidthSelection.Normal;

        /// <summary>Gets or sets the PMT dynamic range; Extended lets the instrument choose.</summary>
        public DynamicRangeType DynamicRange { get; set; } = DynamicRangeType.Extended;
    }

    /// <summary>TRF measurement at one or more excitation/emission pairs, each with its own delay and integration time.</summary>
    public class TRFMultiWLMeasurementStep : TRFMeasurementStep
    {
        /// <summary>Initializes a new instance of the <see cref="TRFMultiWLMeasurementStep"/> class.</summary>
        public TRFMultiWLMeasurementStep()
            : base(StepType.TimeResolvedFluorescence)
        {
        }

        /// <summary>Gets or sets the wavelength pairs with their timings, in measuring order.</summary>
        public List<ExEmWavelength> Wavelengths { get; set; } = new List<ExEmWavelength>();

        /// <summary>Returns <see cref="Wavelengths"/>.</summary>
        public IEnumerable<ExEmWavelength> GetWavelengths()
        {
            return Wavelengths;
        }
    }

    /// <summary>TRF spectrum with one delay and integration time.</summary>
    /// <remarks>
    /// FixedWavelengthType names the fixed side, as for <see
    /// cref="FluorometricSpectrumMeasurementStep"/>.
    /// </remarks>
    public class TRFSpectrumMeasurementStep : TRFMeasurementStep
    {
        /// <summary>Initializes a new instance of the <see cref="TRFSpectrumMeasurementStep"/> class.</summary>
        public TRFSpectrumMeasurementStep()
            : base(StepType.TimeResolvedFluorescenceSpectrum)
        {
        }

        /// <summary>Gets or sets the fixed side.</summary>
        public WavelengthType FixedWavelengthType { get; set; }

        /// <summary>Gets or sets the wavelength of the side that is not scanned, in nm.</summary>
        public int? FixedWavelength { get; set; }

        /// <summary>Gets or sets the first scanned wavelength in nm.</summary>
        public int? StartWavelength { get; set; }

        /// <summary>Gets or sets the last scanned wavelength in nm.</summary>
        public int? EndWavelength { get; set; }

        /// <summary>Gets or sets the scan step in nm.</summary>
        public int? StepSize { get; set; }

        /// <summary>Gets or sets the delay after the flash in microseconds.</summary>
        public int? Delay { get; set; }

        /// <summary>Gets or sets the integration time in microseconds.</summary>
        public int? Integration { get; set; }
    }

    /// <summary>A shake of the plate: speed, force, and the duration with its on and off times.</summary>
    public class ShakeStep : IProtocolStep
    {
        /// <summary>Initializes a new instance of the <see cref="ShakeStep"/> class with a new id.</summary>
        public ShakeStep()
        {
            Id = Guid.NewGuid();
            Type = StepType.Shake;
        }

        /// <summary>Gets or sets the step id.</summary>
        public Guid Id { get; set; }

        /// <summary>Gets or sets the step type.</summary>
        public StepType Type { get; set; }

        /// <summary>Gets or sets the kind of shake.</summary>
        public ShakeType ShakeType { get; set; }

        /// <summary>Gets or sets where the on time goes in a ForDuration shake.</summary>
        public ShakeEndType ShakeEnd { get; set; }

        /// <summary>Gets or sets the shaking force.</summary>
        public ShakingForce? Force { get; set; }

        /// <summary>Gets or sets the speed in rpm.</summary>
        public int SpeedRpm { get; set; }

        /// <summary>Gets or sets the total duration.</summary>
        public TimeSpan Duration { get; set; }

        /// <summary>Gets or sets the shaking time of a ForDuration shake.</summary>
        public TimeSpan OnTime { get; set; }

        /// <summary>Gets or sets the resting time of a ForDuration shake.</summary>
        public TimeSpan OffTime { get; set; }

        /// <summary>Returns the duration in centiseconds.</summary>
        public int GetShakeDurationCentiseconds()
        {
            return StepTime.ToCentiseconds(Duration);
        }

        /// <summary>Returns the on time in centiseconds.</summary>
        public int GetOnTimeCentiseconds()
        {
            return StepTime.ToCentiseconds(OnTime);
        }

        /// <summary>Returns the off time in centiseconds.</summary>
        public int GetOffTimeCentiseconds()
        {
            return StepTime.ToCentiseconds(OffTime);
        }

        /// <summary>Returns the speed in rpm.</summary>
        public int GetShakeSpeedRpm()
        {
            return SpeedRpm;
        }
    }

    /// <summary>A kinetic loop, with the background shake that runs between its passes.</summary>
    public class KineticLoopStep : IProtocolStep, IKineticLoopStep
    {
        /// <summary>Initializes a new instance of the <see cref="KineticLoopStep"/> class with a new id.</summary>
        public KineticLoopStep()
        {
            Id = Guid.NewGuid();
        }

        /// <summary>Gets or sets the step id.</summary>
        public Guid Id { get; set; }

        /// <summary>Gets or sets the step type.</summary>
        public StepType Type { get; set; }

        /// <summary>Gets or sets the number of passes.</summary>
        public int? LoopCount { get; set; }

        /// <summary>Gets or sets the time from the start of one pass to the start of the next.</summary>
        public TimeSpan? IterationInterval { get; set; }

        /// <summary>Gets or sets whether the background shake runs without pause.</summary>
        public bool? IsContinuousShake { get; set; }

        /// <summary>Gets or sets the background shaking force.</summary>
        public ShakingForce? ShakeForce { get; set; }

        /// <summary>Gets or sets the background shake speed in rpm.</summary>
        public int? ShakeSpeedRpm { get; set; }

        /// <summary>Gets or sets the shaking time of one on/off cycle.</summary>
        public TimeSpan? ShakeOnTime { get; set; }

        /// <summary>Gets or sets the resting time of one on/off cycle.</summary>
        public TimeSpan? ShakeOffTime { get; set; }

        /// <summary>Returns the shake on time in centiseconds (0 when unset).</summary>
        public int GetShakeOnTimeCentiseconds()
        {
            return StepTime.ToCentiseconds(ShakeOnTime);
        }

        /// <summary>Returns the shake off time in centiseconds (0 when unset).</summary>
        public int GetShakeOffTimeCentiseconds()
        {
            return StepTime.ToCentiseconds(ShakeOffTime);
        }

        /// <summary>Returns the shake speed in rpm (0 when unset).</summary>
        public int GetShakeSpeedRpm()
        {
            return ShakeSpeedRpm ?? 0;
        }
    }

    /// <summary>A well loop: the wells are measured in blocks of WellCount wells, one block every BlockInterval.</summary>
    public class WellLoopStep : IProtocolStep
    {
        /// <summary>Initializes a new instance of the <see cref="WellLoopStep"/> class with a new id.</summary>
        public WellLoopStep()
        {
            Id = Guid.NewGuid();
        }

        /// <summary>Gets or sets the step id.</summary>
        public Guid Id { get; set; }

        /// <summary>Gets or sets the step type.</summary>
        public StepType Type { get; set; }

        /// <summary>Gets or sets the number of wells in one block.</summary>
        public int? WellCount { get; set; }

        /// <summary>Gets or sets the time from the start of one block to the start of the next.</summary>
        public TimeSpan? BlockInterval { get; set; }
    }

    /// <summary>A step that carries nothing but its kind: plate in, plate out or user input.</summary>
    public class ProtocolStep : IProtocolStep
    {
        /// <summary>Initializes a new instance of the <see cref="ProtocolStep"/> class with a new id.</summary>
        public ProtocolStep(StepType type)
        {
            Id = Guid.NewGuid();
            Type = type;
        }

        /// <summary>Gets or sets the step id.</summary>
        public Guid Id { get; set; }

        /// <summary>Gets or sets the step type.</summary>
        public StepType Type { get; set; }
    }
}
