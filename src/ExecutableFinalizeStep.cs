/*
 * Builds the commands that end a protocol run: a temperature read when an incubator is installed,
 * a plate movement, and a final error check. CreateBaseCommands returns a list that CreateCommands
 * extends, with the error check as the last entry.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Domain;

    public class ExecutableFinalizeStep : ExecutableVarioskanFlashStepBase
    {
        #region Fields
        private bool _isIncubatorInstalled;

        #endregion

        #region Constructors and Destructors

        public ExecutableFinalizeStep(IProtocolStep domainStep, uint singleCmdMaxLength, uint defaultTimer, bool isIncubatorInstalled)
            : base(domainStep, singleCmdMaxLength, defaultTimer, null)
        {
            _isIncubatorInstalled = isIncubatorInstalled;
        }

        #endregion

        #region Methods

        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            List<ICommandInformation> commands = CreateBaseCommands();
            commands.Add(CreateCheckErrorsCmd()); // will request errors at the end of the protocol run
            return commands;
        }

        protected override bool HandleReplyData(IResponse response)
        {
            // Returns true without looking at the reply, so no measurement data is attached.
            return true;
        }

        protected override void HandleStepStart()
        {
            IsExecutionStarted = true;
        }

        protected override void HandleStepEnd(CancellationToken token)
        {
            IsExecuted = true;
        }

        protected List<ICommandInformation> CreateBaseCommands()
        {
            List<ICommandInformation> commands = new List<ICommandInformation>();

            // The temperature command is sent only when the constructor was told that an incubator
            // is installed.
            if (_isIncubatorInstalled)
            {
                commands.Add(CreateGetTemperatureCmd());
            }

            // plate out
            commands.Add(CreatePlateMovementCmd(4, TimeSpan.Zero));
  
            return commands;
        }
        #endregion
    }
}
