/*
 * A protocol step that gives the instrument nothing to do. Its command list is empty, and it
 * returns null where other steps return an error-acknowledge or temperature command.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    using System.Collections.Generic;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;

    /// <summary>
    /// A step that waits for the user's input: it sends no command to the instrument.
    /// </summary>
    public class ExecutableUserInteractionStep : ExecutableStepBase
    {
        public ExecutableUserInteractionStep(IProtocolStep domainStep)
            : base(domainStep)
        {
        }

        public override ICommandInformation CreateErrorAcknowledgeCmd()
        {
            return null;
        }

        public override ICommandInformation CreateGetTemperatureCmd()
        {
            return null;
        }

        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            return new List<ICommandInformation>();
        }

        /// <summary>
        /// Returns true for any reply without reading it, so no reply can leave this step
        /// unhandled.
        /// </summary>
        protected override bool HandleReplyData(IResponse response)
        {
            return true;
        }
    }
}
