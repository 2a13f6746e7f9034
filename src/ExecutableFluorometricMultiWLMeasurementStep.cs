namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument {
    using System;
    using System.Collections.Generic;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;

    /// <summary>
    /// Handles fluorometric multi wavelength step
    /// </summary>
    public class ExecutableFluorometricMultiWLMeasurementStep : ExecutableFluorometricMeasurementBase
    {
        /// <summary>
        /// Constructor sets properties and fetches required measurement parameters
        /// </summary>
        /// <param name="measurementParameters">the measurement parameters of an actual protocol execution</param>
        public ExecutableFluorometricMultiWLMeasurementStep(MeasurementParameterContainer measurementParameters) : base(measurementParameters)
        {
        }

        /// <summary>
        /// Gets the wavelengths to measure
        /// </summary>
        protected IEnumerable<Tuple<uint, uint>> Wavelengths
        {
            get
            {
                // Builds a new list on every read; pairs keep the step's order as excitation then
                // emission.
                var step = (FluorometricMultiWLMeasurementStep)DomainStep;
                var result = new List<Tuple<uint, uint>>();
                foreach (var pair in step.GetWavelengths())
                {
                    result.Add(new Tuple<uint, uint>((uint)pair.ExcitationWavelength, (uint)pair.EmissionWavelength));
                }

                return result;
            }
        }

        /// <summary>
        /// Create the specific select excitation and emission wavelengths command
        /// </summary>
        /// <returns>The command information</returns>
        protected override ICommandInformation CreateSelectWavelengthsCmd()
        {
            CommandType cmdType;
            string cmdOut;
            // The parser returns false when the combined wavelengths do not fit in one command of
            // SingleCmdMaxLength; this is turned into an exception rather than being split across
            // commands.
            if (!InstrumentCmdParser.ParseCmdSelectFluorometricWavelengths(Wavelengths, SingleCmdMaxLength, out cmdType, out cmdOut))
            {
                throw new ArgumentOutOfRangeException(string.Format("Command exceeds single command maximum length {0}. Too many wavelengths.", SingleCmdMaxLength));
            }
            return new CommandInformation() { CommandType = cmdType, CommandString = cmdOut };
        }
    }
}
