namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument {
    using System;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;

    /// <summary>
    /// Handles fluorometric spectrum step
    /// </summary>
    public class ExecutableFluorometricSpectrumMeasurementStep : ExecutableFluorometricMeasurementBase
    {
        /// <summary>
        /// Constructor sets properties and fetches required measurement parameters
        /// </summary>
        /// <param name="measurementParameters">the measurement parameters of an actual protocol execution</param>
        public ExecutableFluorometricSpectrumMeasurementStep(MeasurementParameterContainer measurementParameters)
            : base(measurementParameters)
        {
        }

        /// <summary>
        /// Gets the fixed wavelength
        /// </summary>
        protected uint FixedWavelength
        {
            get
            {
                var step = ((FluorometricSpectrumMeasurementStep)DomainStep);
                // Value on an unset nullable throws, so a spectrum step must have every wavelength
                // field set.
                return (uint)step.FixedWavelength.Value;
            }
        }

        /// <summary>
        /// Gets the start wavelength
        /// </summary>
        protected uint StartWavelength
        {
            get
            {
                var step = ((FluorometricSpectrumMeasurementStep)DomainStep);
                return (uint)step.StartWavelength.Value;
            }
        }

        /// <summary>
        /// Gets the end wavelength
        /// </summary>    
        protected uint EndWavelength
        {
            get
            {
                var step = ((FluorometricSpectrumMeasurementStep)DomainStep);
                return (uint)step.EndWavelength.Value;
            }
        }

        /// <summary>
        /// Gets the step size
        /// </summary>     
        protected uint StepSize
        {
            get
            {
                var step = ((FluorometricSpectrumMeasurementStep)DomainStep);
                return (uint)step.StepSize.Value;
            }
        }

        /// <summary>
        /// Create the specific select excitation and emission wavelengths command
        /// </summary>
        /// <returns>The command information</returns>
        protected override ICommandInformation CreateSelectWavelengthsCmd()
        {
            var step = ((FluorometricSpectrumMeasurementStep)DomainStep);

            CommandType cmdType;
            string cmdOut;

            // The fixed wavelength goes on the emission side for an emission-fixed spectrum and on
            // the excitation side otherwise; the parsers take their arguments in different order.
            switch (step.FixedWavelengthType)
            {
                case WavelengthType.Excitation:
                {
                    InstrumentCmdParser.ParseCmdSelectFluorometricEmissionSpectrum(FixedWavelength, StartWavelength, EndWavelength, StepSize, out cmdType, out cmdOut);
                    break;
                }
                case WavelengthType.Emission:
                {
                    InstrumentCmdParser.ParseCmdSelectFluorometricExcitationSpectrum(StartWavelength, EndWavelength, StepSize, FixedWavelength, out cmdType, out cmdOut);
                    break;
                }
                default:
                {
                    // Any other fixed-wavelength type cannot build a spectrum command.
                    throw new ArgumentOutOfRangeException("Unknown spectrum type");
                }
            }

            return new CommandInformation() { CommandType = cmdType, CommandString = cmdOut }; 
        }
    }
}
