using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;

namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    /// <summary>
    /// Class ExecutablePlateInStep.
    /// </summary>
    public class ExecutablePlateInStep : ExecutableVarioskanFlashStepBase
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutablePlateInStep" /> class.
        /// </summary>
        /// <param name="domainStep">The domain step.</param>
        /// <param name="singleCmdMaxLength">Maximum length of the single CMD.</param>
        /// <param name="defaultTimer">The default timer.</param>
        /// <param name="checkPlateInserted">if set to <c>true</c> [check plate inserted].</param>
        public ExecutablePlateInStep(IProtocolStep domainStep, uint singleCmdMaxLength, uint defaultTimer,
            bool checkPlateInserted = false)
            : base(domainStep, singleCmdMaxLength, defaultTimer)
        {
            CheckPlateInserted = checkPlateInserted;
        }
        #endregion Constructor

        #region Properties

        /// <summary>
        /// Gets a value indicating whether [is plate in].
        /// </summary>
        /// <value><c>true</c> if [is plate in]; otherwise, <c>false</c>.</value>
        public bool IsPlateIn { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [is waste wells inserted].
        /// </summary>
        /// <value><c>true</c> if [is waste wells inserted]; otherwise, <c>false</c>.</value>
        public bool IsWasteWellsInserted { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [check plate inserted].
        /// </summary>
        /// <value><c>true</c> if [check plate inserted]; otherwise, <c>false</c>.</value>
        public bool CheckPlateInserted { get; private set; }
        #endregion Properties;

        #region Functions

        /// <summary>
        /// Creates the commands.
        /// </summary>
        /// <returns>IEnumerable&lt;ICommandInformation&gt; .</returns>
        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            // Loading a plate takes a single command.
            return new List<ICommandInformation> { CreatePlateInCmd() };
        }

        /// <summary>
        /// Handles the reply data.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>true if success. otherwise false.</returns>
        protected override bool HandleReplyData(IResponse response)
        {
            InstrumentCmdParser.ParseRpyPlateIn(response.ResponseString, out var isPlateIn, out var wasteWellsInserted);
            IsPlateIn = isPlateIn;
            IsWasteWellsInserted = wasteWellsInserted;
            // Without CheckPlateInserted the reply always succeeds, even when no plate is
            // reported; the plate and waste-well flags are still recorded.
            return CheckPlateInserted ? IsPlateIn : true;
        }

        /// <summary>
        /// Creates the plate in command.
        /// </summary>
        /// <returns>ICommandInformation.</returns>
        private static ICommandInformation CreatePlateInCmd()
        {
            InstrumentCmdParser.ParseCmdPlateIn(out var cmdType, out var cmdStr);
            return new CommandInformation { CommandType = cmdType, CommandString = cmdStr };
        }
        #endregion Functions;
    }
}
