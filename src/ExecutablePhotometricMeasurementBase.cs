using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    /// <summary>
    /// Class ExecutablePhotometricMeasurementBase.
    /// This is the base class of single and multi wavelength photometric class
    /// BD2726 -- For Handling Wavelength for Multi WL Steps for Plate Based Steps
    /// Using two differient Commands to select Wavelengths. For Instrument Level keeping MultiWL commands
    /// Same as single wavelength method. Single wavelength method extends this base class
    /// BD2726
    /// </summary>
    public abstract class ExecutablePhotometricMeasurementBase : ExecutablePlateMeasurementStepBase
    {
        #region Methods

        /// <summary>
        /// Creates the select wavelengths CMD.
        /// </summary>
        /// <returns></returns>
        protected abstract ICommandInformation CreateSelectWavelengthsCmd();
        #endregion Methods

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutablePhotometricMeasurementBase"/> class.
        /// </summary>
        /// <param name="measurementParameters">The measurement parameters.</param>
        public ExecutablePhotometricMeasurementBase(MeasurementParameterContainer measurementParameters)
            : base(measurementParameters)
        {
        }
        #endregion Constructor

        #region Functions

        /// <summary>
        /// Creates the commands.
        /// </summary>
        /// <returns>ICommandInformation[].</returns>
        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            // Same command order as the luminometric scan, without dynamic range commands;
            // subclasses supply only the wavelength selection.
            var retVal = new List<ICommandInformation>();

            // Handle settle delay step
            HandleSettleDelay(retVal, Phase.Before);

            // Create define plate command
            retVal.Add(CreateDefinePlateCmd());

            // Create select measure points
            retVal.AddRange(CreateSelectMeasurePointsCmd());

            // Create select measurement method
            retVal.Add(CreateSelectMeasurementMethodCmd());

            // Create measurement parameters command
            retVal.Add(CreateSetMeasurementParametersCmd());

            // BD2726 - For Handling Wavelength for Plate Based Steps
            retVal.Add(CreateSelectWavelengthsCmd());

            // If instrument handles kinetic loop - we need to prepare all measurement in the loop 
            // to auto calibrated like in TSCF
            if (IsKineticLoopHandledInInstrument)
            {
                retVal.Add(CreateAutoCalibrateCmd(true));
            }

            // Need to set automatic prime before some enabled dispenser for the 1st time
            if (IsDispenseStep)
            {
                // Currently always True as in TSCF
                retVal.Add(CreateSetAutoPrimeCmd());

                // Add commands to setup all enabled Dispenser
                retVal.AddRange(CreateSetDispenserParametersCmd());
            }

            // Multi scan measurement
            retVal.Add(CreateMeasureCmd());

            // Handle settle delay step
            HandleSettleDelay(retVal, Phase.After);

            return retVal;
        }

        /// <summary>
        /// Handles the reply data.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>true if success. otherwise false.</returns>
        protected override bool HandleReplyData(IResponse response)
        {
            // Photometric replies are recognised by the format without optional parameters; the
            // reply's wavelength is stored as the excitation wavelength here.
            if (response.CommandType == CommandType.Measure || response.CommandType == CommandType.DispenseMeasure)
            {
                var responseFormat = InstrumentCmdParser.GetMeasureResponseFormat(response.ResponseString);
                if (responseFormat == InstrumentCmdParser.MEAFormats.NoOptionalParametersPresent)
                {
                    InstrumentCmdParser.ParseRpyMeasureWithNoOptionalParameters(response.ResponseString,
                                            out var isABSSat, out var abs, out var relativeMeasurementTime, out uint measurementPointY, out uint measurementPointX, out uint kineticIteration, out uint wavelength);
                    IMeasurementData currentMeasurementData = new MeasurementData
                    {
                        Saturation = isABSSat,
                        ExcitationWavelength = (int)wavelength,
                        MeasurementValue = abs,
                        RelativeMeasurementTime = (int)relativeMeasurementTime,
                        PlateId = MeasurementParameters.CurrentPlateId,
                        StepID = DomainStep.Id
                    };

                    GetWellAndWellPoint(measurementPointX, measurementPointY, out var wellX, out var wellY, out var wellPointX, out var wellPointY);
                    currentMeasurementData.WellX = (int)wellX;
                    currentMeasurementData.WellY = (int)wellY;
                    currentMeasurementData.WellPointX = wellPointX;
                    currentMeasurementData.WellPointY = wellPointY;

                    // Stored before GetCurrentIteration, which depends on it when the instrument
                    // runs the kinetic loop.
                    CurrentInstrumentIteration = (int)kineticIteration;

                    currentMeasurementData.Iteration = GetCurrentIteration();

                    response.MeasurementData = currentMeasurementData;
                    return true;
                }
            }
            return base.HandleReplyData(response);
        }
        #endregion Functions
    }
}
