/*
 * Turns a luminometric measurement step into an ordered list of instrument commands and converts
 * each measure reply into a MeasurementData record. The constructor decides once whether the
 * luminometric module is used and builds a map from filter position to wavelength. The
 * wavelength-selection, dynamic-range and reply-handling code all read these two results. Replies
 * are decoded here only for measure or dispense-measure commands in the no-optional-parameters
 * format; every other reply goes to the base class.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument {
    using System;
    using System.Collections.Generic;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;

    /// <summary>
    /// Handles luminometric step
    /// </summary>
    public class ExecutableLuminometricMeasurementStep : ExecutablePlateMeasurementStepBase
    {
        /// <summary>
        /// Maps a filter position to the wavelength of that filter. SetFilters fills it once, and
        /// HandleReplyData reads it to turn the position reported in a module reply back into a
        /// wavelength; position 0 is never stored.
        /// </summary>
        private IDictionary<int, int> _filters = new Dictionary<int, int>();

        /// <summary>
        /// Constructor sets properties and fetches required measurement parameters
        /// </summary>
        /// <param name="measurementParameters">the measurement parameters of an actual protocol execution</param>
        public ExecutableLuminometricMeasurementStep(MeasurementParameterContainer measurementParameters) : base(measurementParameters)
        {
            // The module decision is made here, before SetFilters and before any command or reply
            // handling, so it stays fixed for the life of this object.
            UseLuminometricModule = IsUseLuminoModule(DomainStep);
            SetFilters();
        }

        /// <summary>
        /// indicates if the step is in normal mode
        /// </summary>
        protected bool IsNormalMode => ((LuminometricMeasurementStep) DomainStep).Normal;

        /// <summary>
        /// Gets a value indicating whether the luminometric module should be used to measure this step
        /// </summary>
        protected bool UseLuminometricModule
        {
            // Assigned only in the constructor.
            get;
            private set;
        }

        /// <summary>
        /// Gets the wavelengths to measure
        ///
        /// Important: a wavelength can not be repeated
        /// </summary>
        protected IEnumerable<uint> Wavelengths
        {
            get
            {
                // Builds a new list on every read, in the order GetWavelengths returns, and passes
                // duplicates through unchanged.
                var step = (LuminometricMeasurementStep)DomainStep;
                var result = new List<uint>();
                foreach (var wavelength in step.GetWavelengths())
                {
                    result.Add((uint)wavelength.Wavelength);
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the optical sensor filter positions
        /// </summary>
        protected IList<uint> FilterPositions
        {
            get 
            {
                var step = (LuminometricMeasurementStep)DomainStep;
                var result = new List<uint>();
                // In normal mode the list is empty; otherwise it holds each filter position in the
                // order GetFilters returns.
                if (!step.Normal)
                {
                    foreach (var filter in step.GetFilters())
                    {
                        result.Add((uint)filter.FilterPosition);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Create command sequence for all step types
        /// </summary>
        /// <returns> the command sequence</returns>
        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            var cmds = new List<ICommandInformation>();

            // The Before and After settle-delay phases wrap the whole sequence, from plate
            // definition through the measure command.
            HandleSettleDelay(cmds, Phase.Before);

            cmds.Add(CreateDefinePlateCmd());
            cmds.AddRange(CreateSelectMeasurePointsCmd());
            cmds.Add(CreateSelectMeasurementMethodCmd());
            cmds.Add(CreateSetMeasurementParametersCmd());
            // Dynamic-range commands are queued before the wavelength or filter selection command.
            cmds.AddRange(CreateDynamicRangeSelectionCmds());
            cmds.Add(CreateWavelengthSelectionCmd());

            // Auto-calibration is added only when the kinetic loop runs inside the instrument.
            if (IsKineticLoopHandledInInstrument)
            {
                cmds.Add(CreateAutoCalibrateCmd(true));
            }

            // For dispense steps, auto-prime and the dispenser parameters are sent after
            // calibration and before the measure command.
            if (IsDispenseStep)
            {
                cmds.Add(CreateSetAutoPrimeCmd());
                cmds.AddRange(CreateSetDispenserParametersCmd());
            }

            cmds.Add(CreateMeasureCmd());

            HandleSettleDelay(cmds, Phase.After);

            return cmds;
        }

        /// <summary>
        /// Create the specific select optical sensor filter command
        /// </summary>
        /// <returns>The command information</returns>
        protected ICommandInformation CreateWavelengthSelectionCmd()
        {
            CommandType cmdType;
            string cmdOut;

            // There are three outcomes: the module in normal mode sends a no-filter command, the
            // module in any other mode sends the filter positions, and without the module the
            // wavelength list is sent.
            if (UseLuminometricModule)
            {
                if (IsNormalMode)
                {
                    InstrumentCmdParser.ParseCmdSetLuminoModuleNoFilters(out cmdType, out cmdOut);
                }
                else
                {
                    InstrumentCmdParser.ParseCmdSelectLuminoModuleFilters(FilterPositions, out cmdType, out cmdOut);
                }
            }
            else
            {
                // The parser returns false when the wavelength list does not fit within
                // SingleCmdMaxLength. That case becomes an ArgumentOutOfRangeException, which
                // stops building the command list.
                if (!InstrumentCmdParser.ParseCmdSelectLuminometricWavelengths(Wavelengths, SingleCmdMaxLength, out cmdType, out cmdOut))
                {
                    throw new ArgumentOutOfRangeException("Too much wavelengths");
                }
            }

            return new CommandInformation { CommandType = cmdType, CommandString = cmdOut };
        }

        /// <summary>
        /// Create the needed dynamic range commands
        /// </summary>
        /// <returns>list of: set expanded dynamic range full or portion of the command part of: set pmt sensitivity or set luminometric module dynamic range</returns>
        protected IEnumerable<ICommandInformation> CreateDynamicRangeSelectionCmds()
        {
            var cmdList = new List<ICommandInformation>();
            var step = (LuminometricMeasurementStep)DomainStep;

            // The module reads LuminoModuleDynamicRange, while the other path reads DynamicRange.
            // In both branches Extended yields one command that enables expanded range, and any
            // other value yields two: disable expanded range, then set the PMT voltage from that
            // value.
            if (UseLuminometricModule)
            {
                if (step.LuminoModuleDynamicRange == LuminometricDynamicRangeType.Extended)
                {
                    CommandType cmdType;
                    string cmdOut;

                    InstrumentCmdParser.SetExpandedDynamicRange(true, out cmdType, out cmdOut);

                    cmdList.Add(new CommandInformation() { CommandType = cmdType, CommandString = cmdOut });
                }
                else
                {
                    {
                        CommandType cmdType;
                        string cmdOut;

                        InstrumentCmdParser.SetExpandedDynamicRange(false, out cmdType, out cmdOut);

                        cmdList.Add(new CommandInformation() { CommandType = cmdType, CommandString = cmdOut });
                    }
                    {
                        CommandType cmdType;
                        string cmdOut;

                        // This call passes the luminometric module range type, whereas the
                        // non-module branch passes a DynamicRangeType.
                        InstrumentCmdParser.ParseCmdPSetPmtVoltage(step.LuminoModuleDynamicRange, out cmdType, out cmdOut);

                        cmdList.Add(new CommandInformation() { CommandType = cmdType, CommandString = cmdOut });
                    }
                }
            }
            else
            {
                if (step.DynamicRange == DynamicRangeType.Extended)
                {
                    CommandType cmdType;
                    string cmdOut;

                    InstrumentCmdParser.SetExpandedDynamicRange(true, out cmdType, out cmdOut);

                    cmdList.Add(new CommandInformation() { CommandType = cmdType, CommandString = cmdOut });
                }
                else
                {
                    {
                        CommandType cmdType;
                        string cmdOut;

                        InstrumentCmdParser.SetExpandedDynamicRange(false, out cmdType, out cmdOut);

                        cmdList.Add(new CommandInformation() { CommandType = cmdType, CommandString = cmdOut });
                    }
                    {
                        CommandType cmdType;
                        string cmdOut;

                        InstrumentCmdParser.ParseCmdPSetPmtVoltage(step.DynamicRange, out cmdType, out cmdOut);

                        cmdList.Add(new CommandInformation() { CommandType = cmdType, CommandString = cmdOut });
                    }
                }
            }

            return cmdList;
        }

        /// <summary>
        /// Handles the reply data.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns> indicates if something was done or not</returns>
        protected override bool HandleReplyData(IResponse response)
        {
            if (response.CommandType == CommandType.Measure || response.CommandType == CommandType.DispenseMeasure)
            {
                // Replies in other formats skip this block and reach the base handler at the end.
                if (InstrumentCmdParser.GetMeasureResponseFormat(response.ResponseString) == InstrumentCmdParser.MEAFormats.NoOptionalParametersPresent)
                {
                    bool saturation;
                    double measurementValue;
                    uint time;
                    uint kineticIteration;
                    uint measurementPointX, measurementPointY;
                    uint emissionWL;

                    // The parser returns point Y before point X, so the out arguments are listed
                    // in that order.
                    InstrumentCmdParser.ParseRpyMeasureWithNoOptionalParameters(response.ResponseString, 
                        out saturation, out measurementValue, out time, out measurementPointY, out measurementPointX, out kineticIteration, out emissionWL);

                    var measurementData = new MeasurementData();
                    measurementData.Saturation = saturation;
                    // With the module, the reply's emission field holds a filter position, not a
                    // wavelength. In normal mode it is ignored and NoFilterUsed is set. Otherwise
                    // 0 means no filter, and a nonzero value is looked up in _filters: if position
                    // 2 was stored with wavelength 535, a reply reporting 2 gives
                    // EmissionWavelength 535. A position missing from the map makes the dictionary
                    // indexer throw KeyNotFoundException.
                    if (UseLuminometricModule)
                    {
                        if (IsNormalMode)
                        {
                            measurementData.NoFilterUsed = true;
                        }
                        else
                        {
                            if (emissionWL != 0)
                            {
                                measurementData.EmissionWavelength = _filters[(int)emissionWL];
                            }
                            else
                            {
                                measurementData.NoFilterUsed = true;
                            }
                        }
                    }
                    else
                    {
                        // Without the module, the reported value is used directly as the emission
                        // wavelength.
                        measurementData.EmissionWavelength = (int)emissionWL;
                    }
                    measurementData.MeasurementValue = measurementValue;
                    measurementData.RelativeMeasurementTime = (int)time;
                    measurementData.PlateId = MeasurementParameters.CurrentPlateId;
                    measurementData.StepID = DomainStep.Id;

                    uint wellX, wellY;
                    int wellPointX, wellPointY;
                    // The base conversion turns the instrument's measure point into a well index
                    // and a point within that well.
                    GetWellAndWellPoint(measurementPointX, measurementPointY, out wellX, out wellY, out wellPointX, out wellPointY);

                    measurementData.WellX = (int)wellX;
                    measurementData.WellY = (int)wellY;
                    measurementData.WellPointX = wellPointX;
                    measurementData.WellPointY = wellPointY;

                    // The reply's kinetic index is stored first so that GetCurrentIteration
                    // reflects this reply.
                    CurrentInstrumentIteration = (int)kineticIteration;
                    measurementData.Iteration = GetCurrentIteration();

                    response.MeasurementData = measurementData;
                    return true;
                }
            }

            return base.HandleReplyData(response);
        }

        private void SetFilters()
        {
            var step = (LuminometricMeasurementStep)DomainStep;
            // A null or empty Filters list leaves the map empty. Entries at position 0 are
            // skipped, and a repeated position keeps the last wavelength because the indexer
            // overwrites it.
            if (step.Filters != null && step.Filters.Count > 0)
            {
                foreach (var filter in step.Filters)
                {
                    if (filter.FilterPosition != 0)
                    {
                        _filters[filter.FilterPosition] = filter.Wavelength;
                    }
                }
            }
        }
    }
}
