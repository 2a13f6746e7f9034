/*
 * Holds the command builders shared by the instrument's executable steps. Each builder has
 * InstrumentCmdParser fill in a command type and string and wraps them in a CommandInformation.
 * The instance builders also pass SingleCmdMaxLength, which the constructor stores together with a
 * default timer number. GetMeasurementMethod maps a step type to an instrument measurement method,
 * and CreateCalibrationCmds uses such a mapping to build one calibration sequence for a whole set
 * of steps.
 */
using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.Domain;
using System.Linq;

namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    /// <summary>
    /// Executable method base.
    /// </summary>
    public abstract class ExecutableVarioskanFlashStepBase : ExecutableStepBase
    {
        #region Properties

        /// <summary>
        /// Returns the single comamdn maximum length.
        /// </summary>
        protected uint SingleCmdMaxLength { get; private set; }

        /// <summary>
        /// Returns the default timer
        /// </summary>
        protected uint DefaultTimer { get; private set; }

        #endregion Propeties

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public ExecutableVarioskanFlashStepBase(IProtocolStep domainStep, uint singleCmdMaxLength, uint defaultTimer, IEnumerable<IProtocolStep> dispenseSteps = null)
            : base(domainStep, dispenseSteps)
        {
            // Both values are set only in this constructor, since their setters are private, and
            // they stay fixed afterwards.
            SingleCmdMaxLength = singleCmdMaxLength;
            DefaultTimer = defaultTimer;
        }

        #endregion Constructor

        /// <summary>
        /// The error-acknowledge and get-temperature commands take no arguments, so the parser
        /// supplies both the type and the string.
        /// </summary>
        public override ICommandInformation CreateErrorAcknowledgeCmd()
        {
            CommandType commandType;
            string commandString;
            InstrumentCmdParser.ParseCmdErrorAcknowledge(out commandType, out commandString);
            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        public override ICommandInformation CreateGetTemperatureCmd()
        {
            CommandType commandType;
            string commandString;
            InstrumentCmdParser.ParseCmdGetTemperature(out commandType, out commandString);
            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        public ICommandInformation CreateCheckErrorsCmd()
        {
            CommandType commandType;
            string commandString;
            InstrumentCmdParser.ParseCmdGetCheckErrors(out commandType, out commandString);
            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        /// <summary>
        /// CreateCalibrationCmds uses this to switch the method before each group of calibrate
        /// commands.
        /// </summary>
        protected static ICommandInformation CreateSelectMeasurementMethodCmd(MeasureMethod method)
        {
            CommandType commandType;
            string commandString;
            InstrumentCmdParser.SetMeasurementMethod(method,
                                                     out commandType,
                                                     out commandString);
            return new CommandInformation
                   {
                       CommandType = commandType,
                       CommandString = commandString
                   };
        }

        /// <summary>
        /// Takes no arguments. CreateCalibrationCmds always places it right after a method,
        /// wavelength or dynamic-range command.
        /// </summary>
        protected static ICommandInformation CreateCalibrateCmd()
        {
            CommandType commandType;
            string commandString;
            InstrumentCmdParser.ParseCmdCalibrate(out commandType, out commandString);
            return new CommandInformation
                   {
                       CommandType = commandType,
                       CommandString = commandString
                   };
        }
        

        /// <summary>
        /// The optional method list is passed to the parser unchanged, including null when it is
        /// omitted. The TRF base passes only true and no list.
        /// </summary>
        protected static ICommandInformation CreateAutoCalibrateCmd(bool calibrate, IEnumerable<MeasureMethod> measurementMethods = null)
        {
            CommandType commandType;
            string commandString;
            InstrumentCmdParser.SetAutomaticCalibration(calibrate, out commandType, out commandString, measurementMethods);
            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        /// <summary>
        /// When useSettleDelay is false, settleDelay is ignored and the do-not-use command is built
        /// instead. An omitted delay is TimeSpan.Zero.
        /// </summary>
        protected static ICommandInformation CreateSettleDelayCmd(bool useSettleDelay, TimeSpan settleDelay = default(TimeSpan))
        {
            CommandType commandType;
            string commandString;
            if (useSettleDelay)
            {
                InstrumentCmdParser.ParseCmdSetSettleDelay(settleDelay, out commandType, out commandString);
            }
            else
            {
                InstrumentCmdParser.ParseCmdDoNotUseSettleDelay(out commandType, out commandString);
            }
            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        /// <summary>
        /// Acceleration and settle delay go into a single plate-move command. An omitted delay is
        /// TimeSpan.Zero.
        /// </summary>
        protected static ICommandInformation CreatePlateMovementCmd(uint acceleration, TimeSpan settleDelay = default(TimeSpan))
        {
            CommandType commandType;
            string commandString;
            InstrumentCmdParser.SetPlateMoveParameters(acceleration, settleDelay, out commandType, out commandString);
            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        /// <summary>
        /// True when Normal is set or at least one filter is listed. A null or empty filter list
        /// with Normal off gives false.
        /// </summary>
        protected static bool IsUseLuminoModule(IProtocolStep domainStep)
        {
            var step = domainStep as LuminometricMeasurementStep;
            if (step.Normal)
            {
                return true;
            }
            if ((step.Filters != null) && (step.Filters.Count > 0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps every step and keeps each method once, in first-seen order. For example,
        /// TRF_AbovePlate, Photometric, TRF_AbovePlate gives TRF_AbovePlate then Photometric. An
        /// empty step list gives an empty result.
        /// </summary>
        protected static IEnumerable<MeasureMethod> GetMeasurementMethods(IEnumerable<IProtocolStep> steps, Func<IProtocolStep, MeasureMethod> measurementMethodMapper)
        {
            var methods = new List<MeasureMethod>();
            foreach (var step in steps)
            {
                var method = measurementMethodMapper(step);
                if (!methods.Contains(method))
                {
                    methods.Add(method);
                }
            }
            return methods;
        }

        protected static MeasureMethod GetMeasurementMethod(IProtocolStep step)
        {
            MeasureMethod method;
            // Each listed step type maps to exactly one method, and any other type throws.
            switch (step.Type)
            {
                case StepType.FluorescenceMultiWavelength:
                case StepType.FluorescenceSpectrum:
                    // A Top reading selects the above-plate fluorometric method, and any other
                    // reading value selects below-plate.
                    method = ((step as FluorometricMeasurementStep).Reading == ReadingType.Top)
                                 ? MeasureMethod.FluorometricAbovePlate
                                 : MeasureMethod.FluorometricBelowPlate;
                    break;
                case StepType.Luminescence:
                    // Plain luminescence depends on IsUseLuminoModule, while luminescence spectra
                    // always use the fluorometric emission optics.
                    method = IsUseLuminoModule(step) ? MeasureMethod.LuminometricUsingLuminoOptics : MeasureMethod.LuminometricUsingFluoroEmissionOptics;
                    break;
                case StepType.LuminescenceSpectrum:
                    method = MeasureMethod.LuminometricUsingFluoroEmissionOptics;
                    break;
                case StepType.Absorbance:
                case StepType.AbsorbanceSpectrum:
                case StepType.Standard:
                    method = MeasureMethod.Photometric;
                    break;
                case StepType.TimeResolvedFluorescence:
                case StepType.TimeResolvedFluorescenceSpectrum:
                    // Applies the same Top rule as fluorescence, but to the TRF methods.
                    method = ((step as TRFMeasurementStep).Reading == ReadingType.Top)
                                 ? MeasureMethod.TRF_AbovePlate
                                 : MeasureMethod.TRF_BelowPlate;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("No measurement method for this step type");
            }
            return method;
        }

        /// <summary>
        /// Converts to centiseconds by dividing the milliseconds by 10 and truncating. For example,
        /// 2.5 s gives 2500 ms and 250 centiseconds, while 15 ms gives 1.
        /// </summary>
        protected static ICommandInformation CreateStartTimerCmd(uint timer, TimeSpan time)
        {
            return CreateStartTimerCmd(timer, (uint)(time.TotalMilliseconds / 10));
        }

        protected static ICommandInformation CreateStartTimerCmd(uint timer, uint centiseconds)
        {
            CommandType commandType;
            string commandString;
            InstrumentCmdParser.ParseCmdStartTimer(timer, centiseconds, out commandType, out commandString);
            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        /// <summary>
        /// Waits on the given timer number. ExecutableWaitStep pairs this with a start on the same
        /// DefaultTimer.
        /// </summary>
        protected static ICommandInformation CreateWaitTimerCmd(uint timer)
        {
            CommandType commandType;
            string commandString;
            InstrumentCmdParser.ParseCmdWaitTimer(timer, out commandType, out commandString);
            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        protected static ICommandInformation CreateSelectPhotometricSpectrumWavelengthsCmd(uint startWl, uint endWl, uint step)
        {
            CommandType type;
            string cmd;
            InstrumentCmdParser.ParseCmdSelectPhotometricSpectrum(startWl, endWl, step, out type, out cmd);
            return new CommandInformation { CommandType = type, CommandString = cmd };
        }

        /// <summary>
        /// Builds the same command as turning expanded dynamic range on. It is used before
        /// calibrating each non-photometric method except LuminometricUsingLuminoOptics.
        /// </summary>
        protected static ICommandInformation CreateSetAutoGainOnCmd()
        {
            CommandType type;
            string cmd;
            InstrumentCmdParser.SetExpandedDynamicRange(true, out type, out cmd);
            return new CommandInformation { CommandType = type, CommandString = cmd };
        }

        /// <summary>
        /// Builds one calibration sequence for all steps. Photometric wavelengths and spectra are
        /// calibrated first, under the Photometric method. Then every other distinct method is selected
        /// and calibrated.
        /// </summary>
        protected IEnumerable<ICommandInformation> CreateCalibrationCmds(IEnumerable<IProtocolStep> steps, Func<IProtocolStep, MeasureMethod> measurementMethodMapper)
        {
            var cmds = new List<ICommandInformation>();

            var photometricwavelengths = new List<uint>();

            // The foreach casts each Absorbance step to PhotometricMultiWavelengthMeasurementStep,
            // so a step of another type throws InvalidCastException. Wavelengths from all these
            // steps are pooled into one list.
            var multiwlsteps = steps.Where((s) => s.Type == StepType.Absorbance);
            foreach (PhotometricMultiWavelengthMeasurementStep step in multiwlsteps)
            {
                foreach (var wl in step.Wavelengths)
                {
                    photometricwavelengths.Add((uint)wl.Wavelength);
                }
            }

            var photometricspectra = new List<Tuple<uint, uint, uint>>();
            // Each AbsorbanceSpectrum step contributes one (start, end, step) triple.
            var spectrumsteps = steps.Where(s => s.Type == StepType.AbsorbanceSpectrum);
            foreach (PhotometricSpectrumMeasurementStep step in spectrumsteps)
            {
                photometricspectra.Add(new Tuple<uint, uint, uint>(
                    (uint)step.StartWavelength.Value,
                    (uint)step.EndWavelength.Value,
                    (uint)step.StepSize.Value));
            }

            // The Photometric method is selected only when at least one absorbance wavelength or
            // spectrum exists.
            if ((photometricwavelengths.Any()) || (photometricspectra.Any()))
            {
                cmds.Add(CreateSelectMeasurementMethodCmd(MeasureMethod.Photometric));
                if (photometricwavelengths.Any())
                {
                    // Sorting before Distinct gives one ascending list for all steps and a single
                    // calibration for them. For example, 450, 405 from one step and 405, 620 from
                    // another become 405, 450, 620.
                    photometricwavelengths.Sort();
                    cmds.Add(CreateSelectPhotometricMultiWLWavelengthsCmd(photometricwavelengths.Distinct()));
                    cmds.Add(CreateCalibrateCmd());
                }

                // Tuple equality compares all three items, so identical spectra from different
                // steps are calibrated once. Each distinct spectrum gets its own select and
                // calibrate pair.
                foreach (var wls in photometricspectra.Distinct())
                {
                    cmds.Add(CreateSelectPhotometricSpectrumWavelengthsCmd(wls.Item1, wls.Item2, wls.Item3));
                    cmds.Add(CreateCalibrateCmd());
                }
            }

            // Uses the caller's mapper rather than GetMeasurementMethod, so which steps count as
            // Photometric, and are skipped below, depends on that mapper.
            var measurementMethods = GetMeasurementMethods(steps, measurementMethodMapper);
            // Photometric is skipped here because it was already handled above.
            foreach (var measurementMethod in measurementMethods.Where(m => m != MeasureMethod.Photometric))
            {
                cmds.Add(CreateSelectMeasurementMethodCmd(measurementMethod));

                // Expanded dynamic range is turned on before calibrating every method except
                // LuminometricUsingLuminoOptics.
                if (measurementMethod != MeasureMethod.LuminometricUsingLuminoOptics)
                {
                    cmds.Add(CreateSetAutoGainOnCmd());
                }
                cmds.Add(CreateCalibrateCmd());
            }
            return cmds;
        }

        /// <summary>
        /// Throws when the parser reports that the wavelength list does not fit in
        /// SingleCmdMaxLength.
        /// </summary>
        protected ICommandInformation CreateSelectPhotometricMultiWLWavelengthsCmd(IEnumerable<uint> wavelengths)
        {
            CommandType commandType;
            string commandString;
            if (!InstrumentCmdParser.ParseCmdSelectPhotometricWavelengths(wavelengths,
                                                                          SingleCmdMaxLength,
                                                                          out commandType,
                                                                          out commandString))
            {
                throw new ArgumentOutOfRangeException("Too much wavelengths");
            }
            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        /// <summary>
        /// Handles reply data.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>Returns whether the response has been handled.</returns>
        protected override bool HandleReplyData(IResponse response)
        {
            // Calibration replies carry nothing for the step and are accepted here. Any other
            // reply that reaches this base handler throws.
            if (response.CommandType == CommandType.Calibrate)
            {
                return true;
            }
            throw new NotImplementedException("Not implemented in base class");
        }

    }
}
