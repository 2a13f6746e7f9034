using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    /// <summary>
    /// Class ExecutableLuminometricScanningMeasurementStep.
    /// </summary>
    public class ExecutableLuminometricScanningMeasurementStep : ExecutablePlateMeasurementStepBase
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutableLuminometricScanningMeasurementStep"/> class.
        /// </summary>
        /// <param name="measurementParameters">The measurement parameters.</param>
        public ExecutableLuminometricScanningMeasurementStep(MeasurementParameterContainer measurementParameters)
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
            (uint)((LuminometricSpectrumMeasurementStep)DomainStep).StartWavelength;

        /// <summary>
        /// Gets the end wavelength.
        /// </summary>
        /// <value>The end wavelength.</value>
        protected uint EndWavelength =>
            (uint)((LuminometricSpectrumMeasurementStep)DomainStep).EndWavelength;

        /// <summary>
        /// Gets the size of the step.
        /// </summary>
        /// <value>The size of the step.</value>
        protected uint StepSize =>
            (uint)((LuminometricSpectrumMeasurementStep)DomainStep).StepSize;
        #endregion Properties

        #region Functions

        /// <summary>
        /// Creates the select wavelengths CMD.
        /// </summary>
        /// <returns>ICommandInformation.</returns>
        protected ICommandInformation CreateSelectWavelengthsCmd()
        {
            // The spectrum is selected with the photometric spectrum command, fed from the
            // luminometric step's start, end and step size.
            CommandType commandType;
            string commandString;
            InstrumentCmdParser.ParseCmdSelectPhotometricSpectrum(StartWavelength, EndWavelength, StepSize, out commandType, out commandString);
            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        /// <summary>
        /// Creates the commands.
        /// </summary>
        /// <returns>ICommandInformation[].</returns>
        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            // The order of commands matters to the instrument: plate, points, method and
            // parameters first, then range and wavelengths, optional calibration and dispenser
            // setup, and the measure command last, between the two settle-delay moves.
            var retVal = new List<ICommandInformation>();

            // Handle settle delay step
            HandleSettleDelay(retVal, Phase.Before);

            retVal.Add(CreateDefinePlateCmd());

            retVal.AddRange(CreateSelectMeasurePointsCmd());

            retVal.Add(CreateSelectMeasurementMethodCmd());

            retVal.Add(CreateSetMeasurementParametersCmd());

            // Create dynamic range selection commands if needed
            retVal.AddRange(CreateDynamicRangeSelectionCmds());

            // Create select wavelength command
            retVal.Add(CreateSelectWavelengthsCmd());

            // If instrument handles kinetic loop - we need to prepare all measurement in the loop 
            // to auto calibrated like in TSCF
            if (IsKineticLoopHandledInInstrument)
            {
                // Only added when the instrument runs more than one kinetic iteration itself, so
                // every iteration in its loop is auto-calibrated.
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
        /// Creates the dynamic range selection commands.
        /// </summary>
        /// <returns>System.Collections.Generic.IEnumerable&lt;Brimerel.MIP.Platform.Domain.ICommandInformation&gt;.</returns>
        protected IEnumerable<ICommandInformation> CreateDynamicRangeSelectionCmds()
        {
            // Always returns at least one command; the expanded-range switch is sent explicitly
            // both on and off, so a previous step's setting cannot carry over.
            var retVal = new List<ICommandInformation>();
            var step = (LuminometricSpectrumMeasurementStep)DomainStep;
            if (step.DynamicRange == DynamicRangeType.Extended)
            {
                InstrumentCmdParser.SetExpandedDynamicRange(true, out var cmdType, out var cmdStr);
                retVal.Add(new CommandInformation { CommandType = cmdType, CommandString = cmdStr });
            }
            else
            {
                // Outside dynamic mode the expanded range is switched off first, then the PMT
                // voltage is set from the chosen high or low range.
                InstrumentCmdParser.SetExpandedDynamicRange(false, out var cmdType, out var cmdStr);
                retVal.Add(new CommandInformation { CommandType = cmdType, CommandString = cmdStr });

                // Create high/low dynamic range selection command
                InstrumentCmdParser.ParseCmdPSetPmtVoltage(step.DynamicRange, out cmdType, out cmdStr);
                retVal.Add(new CommandInformation { CommandType = cmdType, CommandString = cmdStr });
            }

            return retVal;
        }

        /// <summary>
        /// Handles the reply data.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>true if success. otherwise false.</returns>
        protected override bool HandleReplyData(IResponse response)
        {
            // A dispense measure reply carries measurements in the same formats, so it is parsed
            // the same way as a normal measure reply.
            if (response.CommandType == CommandType.Measure || response.CommandType == CommandType.DispenseMeasure)
            {
                var responseFormat = InstrumentCmdParser.GetMeasureResponseFormat(response.ResponseString);
                // Only the basic luminescence format is parsed here; any other format, such as a
                // dispensing end, falls through to the base handler.
                if (responseFormat == InstrumentCmdParser.MEAFormats.NoOptionalParametersPresent)
                {
                    InstrumentCmdParser.ParseRpyMeasureWithNoOptionalParameters(response.ResponseString,
                        out var isLUMSat, out var lum, out var relativeMeasurementTime, out uint measurementPointY, out uint measurementPointX, out uint kineticIteration, out uint wavelength);
                    // For luminescence the wavelength is stored as the emission wavelength, unlike
                    // the photometric steps, which store it as excitation.
                    IMeasurementData currentMeasurementData = new MeasurementData
                    {
                        Saturation = isLUMSat,
                        EmissionWavelength = (int)wavelength,
                        MeasurementValue = lum,
                        RelativeMeasurementTime = (int)relativeMeasurementTime,
                        PlateId = MeasurementParameters.CurrentPlateId,
                        StepID = DomainStep.Id
                    };

                    GetWellAndWellPoint(measurementPointX, measurementPointY, out var wellX, out var wellY, out var wellPointX, out var wellPointY);
                    currentMeasurementData.WellX = (int)wellX;
                    currentMeasurementData.WellY = (int)wellY;
                    currentMeasurementData.WellPointX = wellPointX;
                    currentMeasurementData.WellPointY = wellPointY;

                    // The iteration from the reply must be stored before GetCurrentIteration,
                    // which reads it when the instrument runs the kinetic loop.
                    CurrentInstrumentIteration = (int)kineticIteration;
                    currentMeasurementData.Iteration = GetCurrentIteration();

                    response.MeasurementData = currentMeasurementData;
                    return true;
                }
            }
            // Replies that are not measure data, or in another format, are left to the base class.
            return base.HandleReplyData(response);
        }
        #endregion Functions
    }
}
