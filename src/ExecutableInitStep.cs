namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument {
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;

    /// <summary>
    /// Instrument init step
    /// </summary>
    public class ExecutableInitStep : ExecutableVarioskanFlashStepBase
    {
        /// <summary>
        /// Constructor sets properties and fetches required measurement parameters
        /// </summary>
        /// <param name="domainStep">The domain step.</param>
        /// <param name="singleCmdMaxLength">Maximum length of the single command.</param>
        /// <param name="defaultTimer">The default timer.</param>
        /// <param name="plateAcceleration">The plate acceleration.</param>
        /// <param name="settleDelay">The start delay.</param>
        /// <param name="useOpticalResponseCorrection">Flag if the thermometers should use optical response correction</param>
        /// <param name="isIncubatorInstalled">Flag spectrophotometer with incubator</param>
        public ExecutableInitStep(IProtocolStep domainStep, uint singleCmdMaxLength, uint defaultTimer, uint plateAcceleration, TimeSpan settleDelay, bool useOpticalResponseCorrection = false, bool isIncubatorInstalled = true)
            : base(domainStep, singleCmdMaxLength, defaultTimer)
        {
            UseOpticalResponseCorrection = useOpticalResponseCorrection;
            IsIncubatorInstalled = isIncubatorInstalled;
            SettleDelay = settleDelay;
            PlateAcceleration = plateAcceleration;
        }

        /// <summary>
        /// Gets a value indicating whether the thermometers use optical response correction
        /// </summary>
        protected bool UseOpticalResponseCorrection { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the spectrophotometer is with incubator
        /// </summary>
        protected bool IsIncubatorInstalled { get; private set; }

        /// <summary>
        /// Gets value of settle delay
        /// </summary>
        protected TimeSpan SettleDelay { get; private set; }

        /// <summary>
        /// Gets value of plate acceleration
        /// </summary>
        protected uint PlateAcceleration { get; private set; }

        /// <summary>
        /// Create command sequence for kinetic step type
        /// </summary>
        /// <returns>the command sequence</returns>
        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            var cmds = new List<ICommandInformation>();
            // Errors are acknowledged first so later start-up commands are not rejected by a
            // pending error.
            cmds.Add(CreateErrorAcknowledgeCmd());
            cmds.Add(CreateAutoCalibrateCmd(true));
            cmds.Add(CreateUseSpectralResponseCorrectionCmd(UseOpticalResponseCorrection));

            // The temperature query is only sent when an incubator is present.
            if (IsIncubatorInstalled)
            {
                cmds.Add(CreateGetTemperatureCmd());
            }

            return cmds;
        }

        /// <summary>
        /// Handles the reply data.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns> indicates if something was done or not</returns>
        protected override bool HandleReplyData(IResponse response)
        {
            // Init replies carry no measurement data; every reply is reported as handled.
            return true;
        }

        /// <summary>
        /// Handles the step start.
        /// </summary>
        protected override void HandleStepStart()
        {
            // Marks execution started without the base start handling.
            IsExecutionStarted = true;
            ExecutionStart = DateTime.UtcNow;
        }

        /// <summary>
        /// Handles the step end.
        /// </summary>
        /// <param name="token">The cancellation token.</param>
        protected override void HandleStepEnd(CancellationToken token)
        {
            // Marks the step executed without any further end-of-step processing.
            IsExecuted = true;
        }

        /// <summary>
        /// measurementMethods is not passed to the parser; only the on/off flag reaches the
        /// command.
        /// </summary>
        private static ICommandInformation CreateUseSpectralResponseCorrectionCmd(bool use, IEnumerable<MeasureMethod> measurementMethods = null)
        {
            CommandType cmdType;
            string cmdStr;
            InstrumentCmdParser.SetSpectralResponseCorrection(use, out cmdType, out cmdStr);
            
            return new CommandInformation() { CommandType = cmdType, CommandString = cmdStr };
        }
    }
}
