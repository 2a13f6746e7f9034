namespace Brimerel.MIP.Reader.Instrument
{
    using System;
    using System.Collections.Generic;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Reader.Domain;

    /// <summary>Turns protocol steps into executable steps of one reader; the host sets the run's layout and parameters first.</summary>
    public abstract class ExecutableStepCreatorBase
    {
        /// <summary>Gets the dispenser parameters last set.</summary>
        public abstract IEnumerable<IDispenserParameters> DispenserParameters { get; }

        /// <summary>Sets the plate layout of the run.</summary>
        public abstract void SetLayout(LayoutData plateData);

        /// <summary>Sets the plate acceleration and the settle delay used around measurements.</summary>
        public abstract void SetPlateMoveParameters(uint plateAcceleration, bool useSettleDelay, TimeSpan defaultSettleDelay);

        /// <summary>Sets the order in which wells are visited (a MovementType number).</summary>
        public abstract void SetMeasurementOrder(int measurementOrder);

        /// <summary>Sets the time from the start of one well to the start of the next.</summary>
        public abstract void SetWellInterval(TimeSpan? wellInterval);

        /// <summary>Sets the height of the plate adapter in mm.</summary>
        public abstract void SetCurrentPlateAdapterHeight(decimal plateAdapterHeight);

        /// <summary>Sets the dispensers' parameters and the automatic tip priming setting.</summary>
        public abstract void SetDispenserParameters(IEnumerable<IDispenserParameters> dispenserParameters, AutoPrimeVolume autoPrimeVolumeSetting);

        /// <summary>Creates the executable step of a protocol step for the given pass of a host-run kinetic loop.</summary>
        public abstract IExecutableStep CreateExecutableStep(IProtocolStep domainStep, uint defaultTimer, uint currentIteration = 0);

        /// <summary>Creates a measurement step whose kinetic loop, well loop and dispense steps the instrument runs.</summary>
        public abstract IExecutableStep CreateExecutableLoopStep(IProtocolStep measurementStep, uint defaultTimer, IProtocolStep kineticLoopStep = null, IProtocolStep wellLoopStep = null, IEnumerable<IProtocolStep> dispenseSteps = null);

        /// <summary>Creates the steps that prepare the instrument for a run.</summary>
        public abstract IEnumerable<IExecutableStep> CreateInitStep(uint defaultTimer, bool useOpticalResponseCorrection = false, bool isIncubatorInstalled = true, bool isGasInstalled = false);

        /// <summary>Creates the step that ends a run.</summary>
        public abstract IExecutableStep CreateProtocolFinalizationStep(uint defaultTimer, bool isIncubatorInstalled = true, bool isGasInstalled = false);

        /// <summary>Creates a plate-in step.</summary>
        public abstract IExecutableStep CreatePlateInStep(uint defaultTimer, bool checkPlateInserted = false);

        /// <summary>Creates a plate-out step.</summary>
        public abstract IExecutableStep CreatePlateOutStep(uint defaultTimer);

        /// <summary>Creates the step that starts or stops the background shake of a kinetic loop.</summary>
        public abstract IExecutableStep CreateBackgroundShakeStep(IProtocolStep domainStep, bool onOff, uint defaultTimer);

        /// <summary>Creates a step that starts and/or waits for an instrument timer.</summary>
        public abstract IExecutableStep CreateWaitStep(IProtocolStep domainStep, bool start, bool wait, uint timer, TimeSpan time);

        /// <summary>Creates the step that sets automatic calibration (and calibrates) for the measurement methods of the child steps.</summary>
        public abstract IExecutableStep CreateAutoCalibrationStep(uint defaultTimer, bool autoCalibrationOn, IEnumerable<IProtocolStep> childSteps = null, bool calibrate = false);
    }
}
