namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    using System.Collections.Generic;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Domain;

    /// <summary>
    /// Class representing a plate out step.
    /// </summary>
    public class ExecutablePlateOutStep : ExecutableVarioskanFlashStepBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutablePlateOutStep"/> class.
        /// </summary>
        /// <param name="domainStep">Domain step.</param>
        /// <param name="singleCmdMaxLength">Max allowed length of a command.</param>
        /// <param name="defaultTimer">Default timer.</param>
        public ExecutablePlateOutStep(
            IProtocolStep domainStep,
            uint singleCmdMaxLength,
            uint defaultTimer)
            : base(domainStep, singleCmdMaxLength, defaultTimer)
        {
        }

        /// <inheritdoc />
        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            return new List<ICommandInformation> { CreatePlateOutCmd() };
        }

#pragma warning disable CS0618
        private static ICommandInformation CreatePlateOutCmd()
        {
            CommandType commandType;
            string commandString;
            InstrumentCmdParser.ParseCmdPlateOut(out commandType, out commandString);

            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }
#pragma warning restore CS0618
    }
}
