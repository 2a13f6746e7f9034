namespace Brimerel.MIP.Reader.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;

    /// <summary>Everything an executable measurement or dispense step needs besides its domain step.</summary>
    /// <remarks>
    /// Plate geometry and area, plate movement, measurement order, the kinetic and well loops the
    /// instrument runs, and the dispensers with the dispense steps done during the measurement.
    /// </remarks>
    public class MeasurementParameterContainer
    {
        /// <summary>Initializes a new instance of the <see cref="MeasurementParameterContainer"/> class.</summary>
        /// <param name="domainStep">The measurement or dispense step.</param>
        /// <param name="defaultTimer">The instrument timer the step may use.</param>
        /// <param name="singleCmdMaxLength">Longest command line the instrument takes.</param>
        /// <param name="dimensions">Geometry of the current plate.</param>
        /// <param name="dispenseOffset">Dispenser offset from the measuring position, in instrument units.</param>
        /// <param name="currentPlateId">Id of the current plate.</param>
        /// <param name="currentArea">Wells to measure; null means none.</param>
        /// <param name="plateAcceleration">Plate acceleration sent with plate movement commands.</param>
        /// <param name="useSettleDelay">Whether plate movement commands with the plate's settle delay are added.</param>
        /// <param name="plateAdapterHeight">Height of the plate adapter in instrument units.</param>
        /// <param name="measurementOrder">Order in which the wells are visited.</param>
        /// <param name="wellInterval">Time from the start of one well to the start of the next.</param>
        /// <param name="currentIteration">Zero-based pass of the kinetic loop run by the host.</param>
        /// <param name="kineticLoopCount">Passes of a kinetic loop run by the instrument; 0 or less means none (one pass).</param>
        /// <param name="measureGroupSize">Wells per block of a well loop run by the instrument; 0 or less means none.</param>
        public MeasurementParameterContainer(
            IProtocolStep domainStep,
            uint defaultTimer,
            uint singleCmdMaxLength,
            PlateDimensions dimensions,
            uint dispenseOffset,
            Guid currentPlateId,
            IEnumerable<Point2D> currentArea,
            uint plateAcceleration,
            bool useSettleDelay,
            uint plateAdapterHeight,
            MovementType? measurementOrder,
            TimeSpan? wellInterval,
            uint currentIteration,
            int kineticLoopCount,
            int measureGroupSize)
        {
            DomainStep = domainStep ?? throw new ArgumentNullException(nameof(domainStep));
            Dimensions = dimensions ?? throw new ArgumentNullException(nameof(dimensions));
            DefaultTimer = defaultTimer;
            SingleCmdMaxLength = singleCmdMaxLength;
            DispenseOffset = dispenseOffset;
            CurrentPlateId = currentPlateId;
            CurrentArea = currentArea != null ? currentArea.ToList() : new List<Point2D>();
            PlateAcceleration = plateAcceleration;
            UseSettleDelay = useSettleDelay;
            PlateAdapterHeight = plateAdapterHeight;
            MeasurementOrder = measurementOrder;
            WellInterval = wellInterval;
            CurrentIteration = currentIteration;

            KineticLoopCount = kineticLoopCount > 1 ? (uint)kineticLoopCount : 1;
            KineticInterval = TimeSpan.Zero;
            MeasureGroupSize = measureGroupSize > 0 ? (uint?)measureGroupSize : null;
            MeasureGroupInterval = null;

            DispenseSteps = new List<IProtocolStep>();
            Dispensers = new List<IDispenserParameters>();
        }

        /// <summary>Gets the measurement or dispense step.</summary>
        public IProtocolStep DomainStep { get; private set; }

        /// <summary>Gets the instrument timer the step may use.</summary>
        public uint DefaultTimer { get; private set; }

        /// <summary>Gets the longest command line the instrument takes.</summary>
        public uint SingleCmdMaxLength { get; private set; }

        /// <summary>Gets the geometry of the current plate.</summary>
        public PlateDimensions Dimensions { get; private set; }

        /// <summary>Gets the dispenser offset, in instrument units.</summary>
        public uint DispenseOffset { get; private set; }

        /// <summary>Gets the id of the current plate.</summary>
        public Guid CurrentPlateId { get; private set; }

        /// <summary>Gets the wells to measure.</summary>
        public IEnumerable<Point2D> CurrentArea { get; private set; }

        /// <summary>Gets the plate acceleration.</summary>
        public uint PlateAcceleration { get; private set; }

        /// <summary>Gets a value indicating whether plate movement commands with the settle delay are added around the measurement.</summary>
        public bool UseSettleDelay { get; private set; }

        /// <summary>Gets the plate adapter height in instrument units.</summary>
        public uint PlateAdapterHeight { get; private set; }

        /// <summary>Gets the order in which the wells are visited.</summary>
        public MovementType? MeasurementOrder { get; private set; }

        /// <summary>Gets the time from the start of one well to the start of the next.</summary>
        public TimeSpan? WellInterval { get; private set; }

        /// <summary>Gets the zero-based pass of the kinetic loop run by the host.</summary>
        public uint CurrentIteration { get; private set; }

        /// <summary>Gets or sets the nearest bottom-optics distance, in instrument units (set by the step).</summary>
        public uint BottomMinDistance { get; set; }

        /// <summary>Gets or sets the farthest bottom-optics distance, in instrument units (set by the step).</summary>
        public uint BottomMaxDistance { get; set; }

        /// <summary>Gets the passes of the kinetic loop the instrument runs; 1 means no loop.</summary>
        public uint KineticLoopCount { get; private set; }

        /// <summary>Gets the time from the start of one kinetic pass to the start of the next.</summary>
        public TimeSpan KineticInterval { get; private set; }

        /// <summary>Gets the wells per block of the well loop the instrument runs; null means no well loop.</summary>
        public uint? MeasureGroupSize { get; private set; }

        /// <summary>Gets the time from the start of one block to the start of the next.</summary>
        public TimeSpan? MeasureGroupInterval { get; private set; }

        /// <summary>Gets the dispense steps done during this step (empty when none).</summary>
        public IEnumerable<IProtocolStep> DispenseSteps { get; private set; }

        /// <summary>Gets the parameters of the installed dispensers.</summary>
        public IEnumerable<IDispenserParameters> Dispensers { get; private set; }

        /// <summary>Gets the automatic tip priming volume setting.</summary>
        public AutoPrimeVolume AutoPrimeVolumeSetting { get; private set; }

        /// <summary>Makes the instrument run a kinetic loop of loopCount passes (0 counts as 1), one every interval.</summary>
        public void SetKineticLoopParameters(uint loopCount, TimeSpan interval)
        {
            KineticLoopCount = loopCount > 1 ? loopCount : 1;
            KineticInterval = interval;
        }

        /// <summary>Makes the instrument run a well loop in blocks of wellCount wells, one block every blockInterval; 0 wells means no well loop.</summary>
        public void SetWellLoopParameters(uint wellCount, TimeSpan? blockInterval)
        {
            if (wellCount == 0)
            {
                MeasureGroupSize = null;
                MeasureGroupInterval = null;
                return;
            }

            MeasureGroupSize = wellCount;
            MeasureGroupInterval = blockInterval;
        }

        /// <summary>Sets the dispense steps of this step, the dispensers' parameters and the tip priming setting (the sequences are copied).</summary>
        public void SetDispenserParameters(IEnumerable<IProtocolStep> dispenseSteps, IEnumerable<IDispenserParameters> dispensers, AutoPrimeVolume autoPrimeVolumeSetting)
        {
            DispenseSteps = dispenseSteps != null ? dispenseSteps.ToList() : new List<IProtocolStep>();
            Dispensers = dispensers != null ? dispensers.ToList() : new List<IDispenserParameters>();
            AutoPrimeVolumeSetting = autoPrimeVolumeSetting;
        }
    }
}
