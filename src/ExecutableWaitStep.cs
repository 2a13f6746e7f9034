/*
 * Runs a wait step on the instrument's default timer. The constructor flags decide whether the
 * step starts the timer with a duration, waits for it, or does both. The step start and end
 * overrides only set the execution flags.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    public class ExecutableWaitStep : ExecutableVarioskanFlashStepBase
    {
        #region Data fields

        /// <summary>
        /// Member variable for start.
        /// </summary>
        private bool _start;

        /// <summary>
        /// Member variable for wait
        /// </summary>
        private bool _wait;

        /// <summary>
        /// Member variabel for time.
        /// </summary>
        private TimeSpan _time = TimeSpan.Zero;

        #endregion Data fields

        #region Constructor

        public ExecutableWaitStep(IProtocolStep domainStep, uint singleCmdMaxLength, uint defaultTimer, bool start, bool wait, TimeSpan time)
            : base(domainStep, singleCmdMaxLength, defaultTimer)
        {
            _start = start;
            _wait = wait;
            _time = time;
        }

        #endregion Constructor

        /// <summary>
        /// Start comes before wait when both flags are set, and with neither set the list is empty.
        /// The duration is sent in centiseconds, so 1.234 s becomes 123.
        /// </summary>
        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            var cmds = new List<ICommandInformation>();
            if (_start)
            {
                cmds.Add(CreateStartTimerCmd(DefaultTimer, _time));
            }
            if (_wait)
            {
                cmds.Add(CreateWaitTimerCmd(DefaultTimer));
            }
            return cmds;
        }

        #region Plate movement

        protected override void HandleStepStart()
        {
            IsExecutionStarted = true;
        }

        /// <summary>
        /// The cancellation token is not used, and the step is marked executed at once.
        /// </summary>
        protected override void HandleStepEnd(CancellationToken token)
        {
            IsExecuted = true;
        }
        #endregion Plate movement
    }
}
