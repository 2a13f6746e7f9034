using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    /// <summary>
    /// Absorbance step at several discrete wavelengths, selected with one multi-wavelength command.
    /// </summary>
    public class ExecutablePhotometricMultiWLMeasurementStep : ExecutablePhotometricMeasurementBase
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutablePhotometricMultiWLMeasurementStep"/> class.
        /// </summary>
        /// <param name="measurementParameters">The measurement parameters.</param>
        public ExecutablePhotometricMultiWLMeasurementStep(MeasurementParameterContainer measurementParameters)
            : base(measurementParameters)
        {
        }
        #endregion Constructor
        /// <summary>
        /// Gets the wavelengths.
        /// </summary>
        /// <value>The wavelengths.</value>
        protected IEnumerable<uint> Wavelengths
        {
            // Returns a fresh list on every access, in the order the domain step gives the
            // wavelengths.
            get
            {
                var step = (PhotometricMultiWavelengthMeasurementStep)DomainStep;
                var retVal = new List<uint>();
                foreach (var w in step.GetWavelengths())
                {
                    retVal.Add((uint)w.Wavelength);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Creates the select wavelengths CMD.
        /// </summary>
        /// <returns></returns>
        protected override ICommandInformation CreateSelectWavelengthsCmd()
        {
            return CreateSelectPhotometricMultiWLWavelengthsCmd(Wavelengths);
        }
    }
}
