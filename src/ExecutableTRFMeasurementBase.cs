/*
 * Builds the instrument command sequence for a time-resolved fluorescence measurement step and
 * turns its measurement replies into measurement data. Subclasses supply the timing pairs and the
 * wavelength-selection command, and CreateCommands places both in a fixed order among the other
 * setup commands, ahead of the measure command. The bandwidth and dynamic-range helpers read their
 * settings from DomainStep as a TRFMeasurementStep. Replies are parsed here only for measure and
 * dispense-measure commands in the EmissionWaveLength format, and every other reply is passed to
 * the base handler.
 */
using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    /// <summary>
    /// Executable measurement step base.
    /// </summary>
    public abstract class ExecutableTRFMeasurementBase : ExecutablePlateMeasurementStepBase
    {
        #region Abstract members

        /// <summary>
        /// Each tuple is one (delay, integration) pair, passed unchanged to SetTRFTimingParameters.
        /// Subclasses decide how many pairs there are and in which order.
        /// </summary>
        protected abstract IEnumerable<Tuple<uint, uint>> Timings { get; }

        /// <summary>
        /// CreateCommands calls this once, right after the timing command, to build the
        /// wavelength-selection command for the subclass's kind of step.
        /// </summary>
        protected abstract ICommandInformation CreateSelectWavelengthsCmd();

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public ExecutableTRFMeasurementBase(MeasurementParameterContainer measurementParameters)
            : base(measurementParameters)
        {
        }

        #endregion Constructor

        /// <summary>
        /// True means normal bandwidth and false means reduced. This property and the one below assume
        /// the domain step is a TRFMeasurementStep; any other type fails with a null dereference.
        /// </summary>
        protected bool UseNormalExcitationBandWidth
        {
            get { return BandwidthToBool((DomainStep as TRFMeasurementStep).ExcitationBandwidth); }
        }

        protected bool UseNormalEmissionBandWidth
        {
            get { return BandwidthToBool((DomainStep as TRFMeasurementStep).EmissionBandwidth); }
        }

        /// <summary>
        /// Only Normal and Reduced map to a flag. Any other enum value throws, so the bandwidth
        /// command is never sent with a guessed setting.
        /// </summary>
        private static bool BandwidthToBool(BandwidthSelection select)
        {
            switch (select)
            {
                case BandwidthSelection.Normal:
                    return true;
                case BandwidthSelection.Reduced:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException("Unknown bandwitdth selection");
            }
        }

        /// <summary>
        /// Builds the full list in send order. The list opens with the before-phase settle-delay
        /// handling, then the plate and measure-point definitions, method, parameters, TRF timings,
        /// wavelengths, bandwidth and dynamic range. The optional calibration and dispenser
        /// commands follow, then the measure command, and the after-phase settle-delay handling
        /// comes last.
        /// </summary>
        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            var cmds = new List<ICommandInformation>();

            // HandleSettleDelay receives the list itself rather than returning commands, so any
            // commands it adds land where it is called: here before all setup commands, and at the
            // end after the measure command.
            HandleSettleDelay(cmds, Phase.Before);
            cmds.Add(CreateDefinePlateCmd());
            cmds.AddRange(CreateSelectMeasurePointsCmd());
            cmds.Add(CreateSelectMeasurementMethodCmd());
            cmds.Add(CreateSetMeasurementParametersCmd());
            cmds.Add(CreateSetTRFTimingsCmd());
            cmds.Add(CreateSelectWavelengthsCmd());
            cmds.Add(CreateBandwidthSelectionCmd());
            cmds.AddRange(CreateDynamicRangeSelectionCmds());
            // Auto-calibration is switched on only when the kinetic loop runs inside the
            // instrument. Otherwise this list carries no calibration command.
            if (IsKineticLoopHandledInInstrument)
            {
                cmds.Add(CreateAutoCalibrateCmd(true));
            }
            // Dispense steps add auto-prime and then the dispenser parameters, both before the
            // measure command.
            if (IsDispenseStep)
            {
                cmds.Add(CreateSetAutoPrimeCmd());
                cmds.AddRange(CreateSetDispenserParametersCmd());
            }
            cmds.Add(CreateMeasureCmd());
            HandleSettleDelay(cmds, Phase.After);

            return cmds;
        }

        protected override bool HandleReplyData(IResponse response)
        {
            // Only Measure and DispenseMeasure replies are candidates. Any other command type goes
            // straight to the base handler at the end.
            if ((response.CommandType == CommandType.Measure) ||
                (response.CommandType == CommandType.DispenseMeasure))
            {
                // Within those replies, only the EmissionWaveLength format is handled here. Other
                // formats leave the switch without returning and also reach the base handler.
                switch (InstrumentCmdParser.GetMeasureResponseFormat(response.ResponseString))
                {
                    case InstrumentCmdParser.MEAFormats.EmissionWaveLength:
                        {
                            bool saturation;
                            double measurementValue;
                            uint relativeMeasurementTime;
                            uint kineticIteration;
                            uint measurementPointX;
                            uint measurementPointY;
                            uint emissionWl;
                            uint excitationWl;
                            // Point Y comes before point X in the parser's argument order. Swapping
                            // these outputs would transpose rows and columns.
                            InstrumentCmdParser.ParseRpyMeasureWithEmissionWL(
                                                                              response.ResponseString,
                                                                              out saturation,
                                                                              out measurementValue,
                                                                              out relativeMeasurementTime,
                                                                              out measurementPointY,
                                                                              out measurementPointX,
                                                                              out kineticIteration,
                                                                              out excitationWl,
                                                                              out emissionWl);

                            // Builds one MeasurementData per reply from the parsed instrument
                            // values, the current plate id and the step id.
                            IMeasurementData measurementData = new MeasurementData();
                            measurementData.Saturation = saturation;
                            measurementData.ExcitationWavelength = (int)excitationWl;
                            measurementData.EmissionWavelength = (int)emissionWl;
                            measurementData.MeasurementValue = measurementValue;
                            measurementData.RelativeMeasurementTime = (int)relativeMeasurementTime;
                            measurementData.PlateId = MeasurementParameters.CurrentPlateId;
                            measurementData.StepID = DomainStep.Id;
                            uint column;
                            uint row;
                            int pointX;
                            int pointY;
                            // Splits the parsed point coordinates into a well column and row plus
                            // the point inside that well. Here X comes before Y, the opposite of
                            // the parser call above.
                            GetWellAndWellPoint(measurementPointX, measurementPointY, out column, out row, out pointX, out pointY);
                            measurementData.WellX = (int)column;
                            measurementData.WellY = (int)row;
                            measurementData.WellPointX = pointX;
                            measurementData.WellPointY = pointY;
                            // Assigned before GetCurrentIteration runs, so any use of it in that
                            // call sees this reply's kinetic iteration.
                            CurrentInstrumentIteration = (int)kineticIteration;
                            measurementData.Iteration = GetCurrentIteration();
                            // Attaching the data and returning true marks the reply as handled, so
                            // the base handler is not called for it.
                            response.MeasurementData = measurementData;
                            return true;
                        }
                }
            }
            return base.HandleReplyData(response);
        }

        /// <summary>
        /// Encodes all Timings pairs into one command limited to SingleCmdMaxLength. When the
        /// parser rejects them, its error text goes into the exception and no timing command is
        /// built.
        /// </summary>
        protected ICommandInformation CreateSetTRFTimingsCmd()
        {
            CommandType commandType;
            string commandString;
            string errMsg;
            if (!InstrumentCmdParser.SetTRFTimingParameters(Timings, SingleCmdMaxLength,
                                                            out commandType, out commandString, out errMsg))
            {
                throw new ArgumentOutOfRangeException(string.Format("ERROR: {0}", errMsg));
            }
            return new CommandInformation
                   {
                       CommandType = commandType,
                       CommandString = commandString
                   };
        }

        protected ICommandInformation CreateBandwidthSelectionCmd()
        {
            CommandType commandType;
            string commandString;
            // Both flags come from the domain step. Either getter throws for a bandwidth other
            // than Normal or Reduced before the parser is reached.
            InstrumentCmdParser.ParseCmdBandwithSelect(UseNormalExcitationBandWidth, UseNormalEmissionBandWidth,
                                                       out commandType, out commandString);
            return new CommandInformation
                   {
                       CommandType = commandType,
                       CommandString = commandString
                   };
        }

        /// <summary>
        /// Returns one command for Extended range and two commands for any other DynamicRange
        /// value.
        /// </summary>
        protected IEnumerable<ICommandInformation> CreateDynamicRangeSelectionCmds()
        {
            var cmds = new List<ICommandInformation>();
            var thisstep = DomainStep as TRFMeasurementStep;

            CommandType type;
            string cmd;

            // Extended turns expanded dynamic range on and sends no PMT voltage.
            if (thisstep.DynamicRange == DynamicRangeType.Extended)
            {
                InstrumentCmdParser.SetExpandedDynamicRange(true, out type, out cmd);
                ICommandInformation expandeddynamicrange = new CommandInformation { CommandType = type, CommandString = cmd };
                cmds.Add(expandeddynamicrange);
            }
            else
            {
                // Any other setting first turns expanded range off and then sets the PMT voltage
                // from the DynamicRange value itself, in that order.
                InstrumentCmdParser.SetExpandedDynamicRange(false, out type, out cmd);
                ICommandInformation setexpandeddynamicrange = new CommandInformation { CommandType = type, CommandString = cmd };
                cmds.Add(setexpandeddynamicrange);
                InstrumentCmdParser.ParseCmdPSetPmtVoltage(thisstep.DynamicRange, out type, out cmd);
                ICommandInformation setvoltage = new CommandInformation { CommandType = type, CommandString = cmd };
                cmds.Add(setvoltage);
            }

            return cmds;
        }
    }
}
