/*
 * Builds the command list for an auto-calibration step that has no domain step of its own. When
 * calibration is requested and child steps exist, calibration commands derived from those children
 * come first. One auto-calibrate command is then always appended, and it carries the children's
 * measurement methods only when auto calibration is on. The creator supplies the
 * measurement-method mapper, and both paths use it to turn each child step into a MeasureMethod.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Brimerel.MIP.Platform.Domain;

    public class ExecutableAutoCalibrationStep : ExecutableVarioskanFlashStepBase
    {
        #region Fields
        private readonly Func<IProtocolStep, MeasureMethod> _measurementMethodMapper;
        private bool _autoCalibrationOn;
        private bool _calibrate;
        /// <summary>
        /// Filled once in the constructor. A null or empty childSteps argument leaves it empty,
        /// which turns off both the calibration commands and the method list.
        /// </summary>
        private List<IProtocolStep> _childSteps = new List<IProtocolStep>();
        #endregion

        #region Constructors and Destructors

        public ExecutableAutoCalibrationStep(uint singleCmdMaxLength, uint defaultTimer, bool autoCalibrationOn, Func<IProtocolStep, MeasureMethod> measurementMethodMapper, IEnumerable<IProtocolStep> childSteps = null, bool calibrate = false)
            : base(null, singleCmdMaxLength, defaultTimer, null)
        {
            _calibrate = calibrate;
            _autoCalibrationOn = autoCalibrationOn;
            _measurementMethodMapper = measurementMethodMapper;

            if (childSteps != null && childSteps.Count() > 0)
            {
                _childSteps.AddRange(childSteps);
            }
        }

        #endregion

        #region Methods

        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            List<ICommandInformation> cmds = new List<ICommandInformation>();

            if (_calibrate && _childSteps.Count > 0)
            {
                cmds.AddRange(this.CreateCalibrationCmds(this._childSteps, _measurementMethodMapper));
            }

            IEnumerable<MeasureMethod> measureMethods = null;

            if (_autoCalibrationOn && _childSteps.Count > 0)
            {
                measureMethods = GetMeasurementMethods(this._childSteps, _measurementMethodMapper);
            }

            // This command is appended even when auto calibration is off, so the list is never
            // empty. measureMethods stays null when auto calibration is off or there are no child
            // steps.
            cmds.Add(CreateAutoCalibrateCmd(_autoCalibrationOn, measureMethods));

            return cmds;
        }

        protected override void HandleStepStart()
        {
            IsExecutionStarted = true;
            ExecutionStart = DateTime.UtcNow;
        }

        protected override void HandleStepEnd(System.Threading.CancellationToken token)
        {
            IsExecuted = true;
        }
        #endregion
    }
}
