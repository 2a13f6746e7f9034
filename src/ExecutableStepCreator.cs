/*
 * Maps protocol steps to executable Varioskan Flash steps and holds the plate, movement, order and
 * dispenser settings those steps need. The Set methods store layout, plate movement, measurement
 * order, well interval, adapter height and dispenser settings in fields. The Create methods read
 * those fields later, so the settings must be in place before steps are created. Measurement and
 * dispense steps receive the settings through a MeasurementParameterContainer built by
 * GetMeasurementParameters. Plate, shake, wait, init and finalize steps receive only the command
 * length limit, a timer and a few flags.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Domain;
    using Platform.Common;
    using Platform.Domain;
    using Reader.Domain;
    using Reader.Instrument;
    using Platform.Instrument;

    /// <summary>
    /// Interacts with the Instrument layer for the Monochromator instrument.
    /// </summary>
    public class ExecutableStepCreator : ExecutableStepCreatorBase
    {
        #region Fields

        /// <summary>
        /// Starts empty, so DispenserParameters does not return null before SetDispenserParameters
        /// is called.
        /// </summary>
        private IEnumerable<IDispenserParameters> _dispenserParameters = new List<IDispenserParameters>();
        private VarioPlateLayoutData _layoutData;
        /// <summary>
        /// Plate movement defaults, used until SetPlateMoveParameters replaces them.
        /// </summary>
        private uint _plateAcceleration = 4;
        private bool _useSettleDelay;
        private TimeSpan _defaultSettleDelay = TimeSpan.Zero;
        private AutoPrimeVolume _autoPrimeVolumeSetting;
        private decimal _plateAdapterHeight;
        /// <summary>
        /// Null until SetMeasurementOrder is called; passed unchanged into every parameter
        /// container.
        /// </summary>
        private MovementType? _measurementOrder;
        private TimeSpan? _wellInterval;

        #endregion

        #region Properties

        public override IEnumerable<IDispenserParameters> DispenserParameters
        {
            get
            {
                return _dispenserParameters;
            }
        }

        protected uint PlateAcceleration
        {
            get
            {
                return _plateAcceleration;
            }
        }

        protected TimeSpan DefaultSettleDelay
        {
            get
            {
                return _defaultSettleDelay;
            }
        }

        #endregion

        #region ExecutableStepCreatorBase Overrides

        public override void SetLayout(LayoutData plateData)
        {
            // The as cast leaves _layoutData null for any other LayoutData type. GetNumberOfWells,
            // GetPlateType and GetMeasurementParameters then throw NullReferenceException.
            _layoutData = plateData as VarioPlateLayoutData;
            return;
        }

        public override void SetPlateMoveParameters(uint plateAcceleration, bool useSettleDelay, TimeSpan defaultSettleDelay)
        {
            _plateAcceleration = plateAcceleration;
            _useSettleDelay = useSettleDelay;
            _defaultSettleDelay = defaultSettleDelay;
        }

        public override void SetMeasurementOrder(int measurementOrder)
        {
            // The integer is cast to MovementType without a range check, so an undefined value is
            // stored as it is.
            _measurementOrder = (MovementType)measurementOrder;
        }

        public override void SetWellInterval(TimeSpan? wellInterval)
        {
            _wellInterval = wellInterval;
        }

        /// <param name="plateAdapterHeight"> plate height in mm</param>
        public override void SetCurrentPlateAdapterHeight(decimal plateAdapterHeight)
        {
            // Stored in millimetres and converted only when a parameter container is built.
            _plateAdapterHeight = plateAdapterHeight;
        }

        public override void SetDispenserParameters(IEnumerable<IDispenserParameters> dispenserParameters, AutoPrimeVolume autoPrimeVolumeSetting)
        {
            // Copies into a new list, so later changes to the caller's collection do not reach the
            // stored parameters. A null argument throws ArgumentNullException.
            _dispenserParameters = new List<IDispenserParameters>(dispenserParameters);
            _autoPrimeVolumeSetting = autoPrimeVolumeSetting;
        }

        public override IExecutableStep CreateExecutableStep(IProtocolStep domainStep, uint defaultTimer, uint currentIteration = 0)
        {
            // For now, we just pass it on. 
            return CreateExecutableStep(domainStep, defaultTimer, currentIteration, null ,null );
        }

        public override IExecutableStep CreateExecutableLoopStep(IProtocolStep measurementStep, uint defaultTimer, IProtocolStep kineticLoopStep = null, IProtocolStep wellLoopStep = null,
                                                                    IEnumerable<IProtocolStep> dispenseSteps = null)
        {

            IList<DispenseStep> dispenseStepList = null;
            // A null or empty sequence leaves dispenseStepList null. Otherwise every element must
            // be a DispenseStep, and the first element of any other type aborts with
            // ArgumentException.
            if ((dispenseSteps != null) && dispenseSteps.Any())
            {
                dispenseStepList = new List<DispenseStep>();
                foreach (var item in dispenseSteps)
                {
                    if (item is DispenseStep)
                    {
                        dispenseStepList.Add(item as DispenseStep);
                    }
                    else
                    {
                        throw new ArgumentException("Dispense step list contains something else than dispensesteps.");
                    }
                }
            }
            // Loop steps of the wrong concrete type become null through the as casts and are
            // treated as absent. The iteration is always 0 here.
            return CreateExecutableStep(measurementStep, defaultTimer, 0, dispenseStepList, kineticLoopStep as KineticLoopStep, wellLoopStep as WellLoopStep);

        }

        public override IEnumerable<IExecutableStep> CreateInitStep(uint defaultTimer, bool useOpticalResponseCorrection = false, bool isIncubatorInstalled = true, bool isGasInstalled = false)
        {
            // Returns a one-element list holding an init step set up with the current plate
            // acceleration and settle delay.
            return new List<IExecutableStep>() { new ExecutableInitStep(null, GetSingleCommandMaxLength(), defaultTimer, PlateAcceleration,
                                                                        DefaultSettleDelay, useOpticalResponseCorrection, isIncubatorInstalled) };
        }

        public override IExecutableStep CreateProtocolFinalizationStep(uint defaultTimer, bool isIncubatorInstalled = true, bool isGasInstalled = false)
        {
            return new ExecutableFinalizeStep(null, GetSingleCommandMaxLength(), defaultTimer, isIncubatorInstalled);
        }

        public override IExecutableStep CreatePlateInStep(uint defaultTimer, bool checkPlateInserted = false)
        {
            return new ExecutablePlateInStep(null, GetSingleCommandMaxLength(), defaultTimer, checkPlateInserted);
        }

        public override IExecutableStep CreatePlateOutStep(uint defaultTimer)
        {
            return new ExecutablePlateOutStep(null, GetSingleCommandMaxLength(), defaultTimer);
        }

        public override IExecutableStep CreateBackgroundShakeStep(IProtocolStep domainStep, bool onOff, uint defaultTimer)
        {
            // Reads the well count and plate type from the layout when the step is created, so
            // SetLayout must already have been called.
            return new ExecutableBackgroudShakeStep(domainStep, onOff, GetSingleCommandMaxLength(), defaultTimer, GetNumberOfWells(), GetPlateType());
        }

        public override IExecutableStep CreateWaitStep(IProtocolStep domainStep, bool start, bool wait, uint timer, TimeSpan time)
        {
            return new ExecutableWaitStep(domainStep, GetSingleCommandMaxLength(), timer, start, wait, time);
        }

        public override IExecutableStep CreateAutoCalibrationStep(uint defaultTimer, bool autoCalibrationOn, IEnumerable<IProtocolStep> childSteps = null, bool calibrate = false)
        {
            // Binding the virtual GetMeasurementMethod as a delegate means a subclass override
            // also decides the methods used for calibration.
            Func<IProtocolStep, MeasureMethod> measurementMethodMapper = this.GetMeasurementMethod;
            return new ExecutableAutoCalibrationStep(GetSingleCommandMaxLength(), defaultTimer, autoCalibrationOn, measurementMethodMapper, childSteps, calibrate);
        }


        #endregion

        #region Other Methods

        protected static bool IsUseLuminoModule(IProtocolStep domainStep)
        {
            LuminometricMeasurementStep luminometrydomainStep = domainStep as LuminometricMeasurementStep;
            // Assumes a LuminometricMeasurementStep. The lumino module is used when Normal is set
            // or at least one filter is listed; null or empty filters with Normal false mean it is
            // not used.
            if (luminometrydomainStep.Normal)
            {
                return true;
            }
            else if (luminometrydomainStep.Filters != null)
            {
                if (luminometrydomainStep.Filters.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        protected virtual uint GetSingleCommandMaxLength()
        {
            // Virtual so a subclass can supply a different limit. The value is passed to every
            // executable step this class creates.
            return 348;
        }

        /// <summary>
        /// Creates an executable step from a protocol step.
        /// </summary>
        /// <param name="domainStep">protocol step.</param>
        /// <returns>Executable step, or null for a dispense step that is not active in this iteration.</returns>
        protected virtual IExecutableStep CreateExecutableStep(IProtocolStep domainStep, uint defaultTimer, uint currentIteration = 0, IEnumerable<DispenseStep> dispenseSteps = null
                                                                , IKineticLoopStep kineticLoopStep = null, WellLoopStep wellLoopStep = null)
        {
            IExecutableStep executableStep;

            // Measurement and dispense steps share one path: their parameter container is built
            // first, and then the step class is chosen by type.
            if (domainStep.Type.IsMeasurementStepType() || domainStep.Type == StepType.DispenseStep)
            {
                MeasurementParameterContainer param = GetMeasurementParameters(domainStep, defaultTimer, currentIteration, dispenseSteps, kineticLoopStep, wellLoopStep);

                switch (domainStep.Type)
                {
                    //  Fluorescence
                    case StepType.FluorescenceMultiWavelength:
                        {   // fluorescence multiwavelength measurement
                            executableStep = new ExecutableFluorometricMultiWLMeasurementStep(param);
                        }

                        break;
                    case StepType.FluorescenceSpectrum:
                        {   // fluorescence spectrum scanning measurement
                            executableStep = new ExecutableFluorometricSpectrumMeasurementStep(param);
                        }

                        break;
                    // Luminescence
                    case StepType.Luminescence:
                        {   // luminescence measurement
                            executableStep = new ExecutableLuminometricMeasurementStep(param);
                        }

                        break;
                    case StepType.LuminescenceSpectrum:
                        {   // luminescence spectrum scanning measurement
                            executableStep = new ExecutableLuminometricScanningMeasurementStep(param);
                        }

                        break;
                    // Photometric
                    case StepType.Standard:
                    // Standard and Absorbance steps both run as photometric multi-wavelength
                    // measurements.
                    case StepType.Absorbance:
                        {   // photometric multiwavelength measurement
                            executableStep = new ExecutablePhotometricMultiWLMeasurementStep(param);
                        }

                        break;
                    case StepType.AbsorbanceSpectrum:
                        {   // photometric scanning measurement
                            executableStep = new ExecutablePhotometricSpectrumMeasurementStep(param);
                        }

                        break;
                    // TRF
                    case StepType.TimeResolvedFluorescence:
                        {   // TRF multiwavelenght measurement
                            executableStep = new ExecutableTRFMultiWLMeasurementStep(param);
                        }

                        break;
                    case StepType.TimeResolvedFluorescenceSpectrum:
                        {   // TRF spectrum measurement
                            executableStep = new ExecutableTRFSpectrumMeasurementStep(param);
                        }

                        break;
                    case StepType.DispenseStep:
                        {   // dispensing
                            // May return null when the dispense step belongs to a different
                            // kinetic iteration, so callers of CreateExecutableStep must accept a
                            // null step.
                            executableStep = CreateDispenseStep(param);
                        }

                        break;

                    default:
                        throw new NotImplementedException("Unknown Domain Measurement Step type");
                }
            }
            else
            {
                switch (domainStep.Type)
                {
                    case StepType.PlateIn:
                        {   // plate in
                            executableStep = new ExecutablePlateInStep(domainStep, GetSingleCommandMaxLength(), defaultTimer, false);
                        }

                        break;
                    case StepType.PlateOut:
                        {   // plate out
                            executableStep = new ExecutablePlateOutStep(domainStep, GetSingleCommandMaxLength(), defaultTimer);
                        }

                        break;
                    case StepType.Shake:
                        {   // plate shake
                            executableStep = new ExecutableShakeStep(domainStep, GetSingleCommandMaxLength(), defaultTimer, GetNumberOfWells(), GetPlateType());
                        }

                        break;
                    case StepType.Input:
                        {   // cancellable delay
                            // Built from the domain step alone, without the command length limit
                            // or a timer.
                            executableStep = new ExecutableUserInteractionStep(domainStep);
                            break;
                        }

                    default:
                        throw new NotImplementedException("Unknown Domain (non-measurement) Step type");
                }
            }

            return executableStep;
        }

        protected virtual MeasureMethod GetMeasurementMethod(IProtocolStep step)
        {
            MeasureMethod measureMethod;
            switch (step.Type)
            {
                case StepType.FluorescenceMultiWavelength:
                case StepType.FluorescenceSpectrum:
                    {
                        FluorometricMeasurementStep fluoDomainStep = step as FluorometricMeasurementStep;
                        // Any reading other than Top selects the below-plate method.
                        if (fluoDomainStep.Reading == ReadingType.Top)
                        {
                            measureMethod = MeasureMethod.FluorometricAbovePlate;
                        }
                        else
                        {
                            measureMethod = MeasureMethod.FluorometricBelowPlate;
                        }

                        break;
                    }

                case StepType.Luminescence:
                    {
                        if (IsUseLuminoModule(step))
                        {
                            measureMethod = MeasureMethod.LuminometricUsingLuminoOptics;
                        }
                        else
                        {
                            measureMethod = MeasureMethod.LuminometricUsingFluoroEmissionOptics;
                        }

                        break;
                    }

                case StepType.LuminescenceSpectrum:
                    {
                        // Spectrum luminescence always uses the fluorescence emission optics,
                        // whatever filters the step lists.
                        measureMethod = MeasureMethod.LuminometricUsingFluoroEmissionOptics;
                        break;
                    }

                case StepType.Absorbance:
                case StepType.AbsorbanceSpectrum:
                case StepType.Standard:
                    {
                        measureMethod = MeasureMethod.Photometric;
                        break;
                    }

                case StepType.TimeResolvedFluorescence:
                case StepType.TimeResolvedFluorescenceSpectrum:
                    {
                        TRFMeasurementStep trfDomainStep = step as TRFMeasurementStep;
                        if (trfDomainStep.Reading == ReadingType.Top)
                        {
                            measureMethod = MeasureMethod.TRF_AbovePlate;
                        }
                        else
                        {
                            measureMethod = MeasureMethod.TRF_BelowPlate;
                        }

                        break;
                    }

                default:
                    // Plate, shake, input and dispense types have no measurement method and end
                    // here.
                    throw new ArgumentOutOfRangeException("No measurement method for this step type");
            }

            return measureMethod;
        }

        protected uint GetNumberOfWells()
        {
            var size = _layoutData.GetCurrentPlateDimensions();
            // Rows times columns of the current plate; for example, 8 by 12 gives 96.
            return size.Rows * size.Columns;
        }

        protected PlateTemplateType GetPlateType()
        {
            return _layoutData.GetCurrentPlateDimensions().PlateType;
        }

        /// <summary>
        /// Builds the container from the layout's current plate, dispense offset, plate id and
        /// area, together with the stored movement, order and interval settings. The adapter height
        /// is converted from millimetres to instrument units here. Loop and dispenser parameters
        /// are added only when the matching arguments are given.
        /// </summary>
        protected MeasurementParameterContainer GetMeasurementParameters(IProtocolStep domainStep, uint defaultTimer, uint currentIteration, IEnumerable<DispenseStep> dispenseSteps, IKineticLoopStep kineticLoopStep, WellLoopStep wellLoopStep)
        {
            // Make measurement parameter container
            MeasurementParameterContainer param = new MeasurementParameterContainer(domainStep, defaultTimer, GetSingleCommandMaxLength(), _layoutData.GetCurrentPlateDimensions(), _layoutData.DispenseOffset, _layoutData.CurrentPlateId, _layoutData.CurrentArea,
                                                    _plateAcceleration, _useSettleDelay, CommonHelpers.ConvertMmToInstrumentUnits(_plateAdapterHeight), _measurementOrder, _wellInterval, currentIteration,0,0);

            // Add the loop params
            if (kineticLoopStep != null)
            {
                // LoopCount and IterationInterval must both have values; .Value throws
                // InvalidOperationException otherwise.
                param.SetKineticLoopParameters((uint)kineticLoopStep.LoopCount.Value, kineticLoopStep.IterationInterval.Value);
            }

            if (wellLoopStep != null)
            {
                // WellCount must have a value; BlockInterval is passed as it is.
                param.SetWellLoopParameters((uint)wellLoopStep.WellCount.Value, wellLoopStep.BlockInterval);
            }


            // Dispense steps handed in along with a measurement take precedence. Otherwise, a lone
            // dispense step becomes its own one-element dispense list.
            if (dispenseSteps != null && dispenseSteps.Any())
            {
                param.SetDispenserParameters(dispenseSteps, _dispenserParameters, _autoPrimeVolumeSetting);
            }
            else if (domainStep.Type == StepType.DispenseStep)
            {
                List<DispenseStep> lst = new List<DispenseStep>();
                lst.Add(domainStep as DispenseStep);
                param.SetDispenserParameters(lst, _dispenserParameters, _autoPrimeVolumeSetting);
            }




            return param;
        }

        protected IExecutableStep CreateDispenseStep(MeasurementParameterContainer parms)
        {
            ExecutableDispenseStep dispenseStep = new ExecutableDispenseStep(parms);
            // A dispense step inside a kinetic loop is kept only for the iteration it belongs to.
            if (dispenseStep.IsActiveInThisIteration)
            {
                return dispenseStep;
            }
            else
            {
                return null; // no need to return a step, we will not be executing it in this iteration
            }
        }

        #endregion
    }
}
