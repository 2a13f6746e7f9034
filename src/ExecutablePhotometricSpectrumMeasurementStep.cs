using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    /// <summary>
    /// Class ExecutablePhotometricSpectrumMeasurementStep.
    /// BD2726 - For Handling for Spectrum Plate Based Steps
    /// Inherits from ExecutablePhotometricMeasurementBase Which is the BaseClass for
    /// both Plate Based Single WL and Multi WL
    /// Name Changed from ExecutablePhotometricSpectrumMeasurement to
    /// ExecutablePhotometricSpectrumMeasurementStep to maintain consistency
    /// in naming convertion for all measurement steps
    /// </summary>
    public class ExecutablePhotometricSpectrumMeasurementStep : ExecutablePhotometricMeasurementBase
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutablePhotometricSpectrumMeasurementStep"/> class.
        /// </summary>
        /// <param name="measurementParameters">The measurement parameters.</param>
        public ExecutablePhotometricSpectrumMeasurementStep(MeasurementParameterContainer measurementParameters)
            : base(measurementParameters)
        {
        }
        #endregion Constructor

        #region Properties

        /// <summary>
        /// Gets the start wavelength.
        /// </summary>
        /// <value>The start wavelength.</value>
        protected uint StartWavelength =>
            (uint)((PhotometricSpectrumMeasurementStep)DomainStep).StartWavelength;

        /// <summary>
        /// Gets the end wavelength.
        /// </summary>
        /// <value>The end wavelength.</value>
        protected uint EndWavelength =>
            (uint)((PhotometricSpectrumMeasurementStep)DomainStep).EndWavelength;

        /// <summary>
        /// Gets the size of the step.
        /// </summary>
        /// <value>The size of the step.</value>
        protected uint StepSize =>
            (uint)((PhotometricSpectrumMeasurementStep)DomainStep).StepSize;

        /// <summary>
        /// Creates the select wavelengths CMD.
        /// </summary>
        /// <returns>ICommandInformation.</returns>
        protected override ICommandInformation CreateSelectWavelengthsCmd()
        {
            // The spectrum runs from StartWavelength to EndWavelength in StepSize increments, all
            // read from the domain step.
            return CreateSelectPhotometricSpectrumWavelengthsCmd(StartWavelength, EndWavelength, StepSize);
        }
        #endregion Properties
    }
}
