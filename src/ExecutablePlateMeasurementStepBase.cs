/*
 * Turns the measurement parameters and the domain MeasurementStep into Varioskan command strings:
 * plate definition, measure parameters, measure point selection, tip autoprime, dispenser speeds,
 * and the measure or dispense-measure command itself. The timing properties convert TimeSpans to
 * hundredths of a second, as TotalMilliseconds / 10 truncated to an integer. The constructor
 * captures the domain step's well point grid once. Its width and height feed both the define-plate
 * command and the decoding of reply coordinates. When dispense steps exist, CreateMeasureCmd fills
 * a queue of their ids in MeasurementIteration order. HandleReplyData takes one id from that queue
 * per dispensing-end reply, so the command must be built before such replies are handled.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Domain;

    /// <summary>
    /// Base class of steps using 'measurement parameters'.
    /// </summary>
    public abstract class ExecutablePlateMeasurementStepBase : ExecutableMeasurementStepBase
    {
        /// <summary>
        /// Grid of the points measured inside one well. Its two dimensions are what WellXPoints and
        /// WellYPoints report. It is null when the domain step is not a MeasurementStep.
        /// </summary>
        private bool[,] _wellPointGrid;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutablePlateMeasurementStepBase"/> class.
        /// </summary>
        /// <param name="measurementParameters">Measurement parameters</param>
        public ExecutablePlateMeasurementStepBase(MeasurementParameterContainer measurementParameters)
            : base(measurementParameters)
        {
            // The grid is read once here and kept in the field, so later changes to the domain
            // step's points do not reach the commands built by this instance.
            SetWellPointGrid();
        }

        /// <summary>
        /// Gets a value indicating whether a measurement contains dispense step.
        /// </summary>
        protected bool IsDispenseStep => this.DispenseSteps != null && this.DispenseSteps.Any();

        /// <summary>
        /// Gets the dispense steps of the experiment.
        /// </summary>
        protected IEnumerable<DispenseStep> DispenseStepList
        {
            get
            {
                // Stays null, not an empty list, when there are no dispense steps, so callers must
                // allow for a null sequence.
                IList<DispenseStep> dispenseSteps = null;
                if (this.DispenseSteps != null && this.DispenseSteps.Any())
                {
                    // A new list is built on every get, so enumerating the property twice repeats
                    // the type checks.
                    dispenseSteps = new List<DispenseStep>();
                    foreach (IProtocolStep protocolStep in this.DispenseSteps)
                    {
                        if (protocolStep is DispenseStep dispenseStep)
                        {
                            dispenseSteps.Add(dispenseStep);
                        }
                        else
                        {
                            // One item that is not a DispenseStep makes the whole property fail,
                            // rather than that item being skipped.
                            throw new ArgumentException("Dispense step list contains something else than dispense steps.");
                        }
                    }
                }

                return dispenseSteps;
            }
        }

        /// <summary>
        /// Gets point distance for multipoint
        /// </summary>
        protected virtual uint PointDistance
        {
            get
            {
                // Single-point measurements use a distance of 1; only multipoint steps ask the
                // calculator.
                uint pointDistance = 1;
                if ((this.DomainStep as MeasurementStep).IsMultipoint)
                {
                    pointDistance = MultipointDistanceCalculator.GetPointDistance(this.MeasurementParameters);
                }

                return pointDistance;
            }
        }

        /// <summary>
        /// Gets a value indicating whether  multipoint distance is relevant
        /// </summary>
        protected virtual bool IsMultiPointDistanceRelevant
        {
            get
            {
                // Only when this is true does GetWellAndWellPoint pass the grid indices through
                // MultipointDistanceCalculator; otherwise the raw indices are reported.
                if ((this.DomainStep as MeasurementStep).IsMultipoint && this.MeasurementParameters.Dimensions.WellDiameterPointCount > 1)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets number of measurement points in the current area calculated with measurementStep.Dimensions.WellDiameterPointCount.
        /// </summary>
        protected virtual bool[,] WellPointGrid => this._wellPointGrid;

        /// <summary>
        /// Gets number of sub points in a row
        /// </summary>
        protected virtual uint WellXPoints => (uint)this._wellPointGrid.GetLength(0);

        /// <summary>
        /// Gets number of sub points in a column.
        /// </summary>
        protected virtual uint WellYPoints => (uint)this._wellPointGrid.GetLength(1);

        /// <summary>
        /// Gets measure group size
        /// </summary>
        protected virtual uint MeasureGroupSize
        {
            get
            {
                // Precedence is the parameter value, then the domain step's value, then the size
                // of the current area. For example, with neither set and 12 wells in the area, the
                // group size is 12, so all selected wells form one group.
                uint groupSize = 1;
                if (this.MeasurementParameters.MeasureGroupSize.HasValue)
                {
                    groupSize = this.MeasurementParameters.MeasureGroupSize.Value;
                }
                else if (this.DomainStep is MeasurementStep domainStep && domainStep.MeasureGroupSize.HasValue)
                {
                    groupSize = (uint)domainStep.MeasureGroupSize.Value;
                }
                else
                {
                    groupSize = (uint)this.MeasurementParameters.CurrentArea.Count();
                }

                return groupSize;
            }
        }

        /// <summary>
        /// Gets the measure movement type
        /// </summary>
        protected virtual MovementType Movement
        {
            get
            {
                // No default is chosen, so CreateSetMeasurementParametersCmd fails whenever
                // MeasurementOrder is missing.
                if (this.MeasurementParameters.MeasurementOrder.HasValue)
                {
                    return this.MeasurementParameters.MeasurementOrder.Value;
                }

                throw new Exception("Can not get movement");
            }
        }

        /// <summary>
        /// Gets the measure tot ime
        /// </summary>
        protected virtual ulong LagTime
        {
            get
            {
                var domainStep = this.DomainStep as MeasurementStep;
                ulong lagTime = 0;
                // Example: a lag time of 2.5 s is 2500 ms, which gives 250. A 15 ms lag gives 1.5,
                // and the cast to ulong truncates it to 1.
                if (domainStep.LagTime.HasValue)
                {
                    lagTime = (ulong)(domainStep.LagTime.Value.TotalMilliseconds / 10);
                }

                return lagTime;
            }
        }

        /// <summary>
        /// Gets the measure well interval
        /// </summary>
        protected virtual ulong WellInterval
        {
            get
            {
                ulong wellInterval = 0;
                // Read only from the measurement parameters; the domain step is not consulted,
                // unlike the lag, filter and sampling times.
                if (this.MeasurementParameters.WellInterval.HasValue)
                {
                    wellInterval = (ulong)(this.MeasurementParameters.WellInterval.Value.TotalMilliseconds / 10);
                }

                return wellInterval;
            }
        }

        /// <summary>
        /// Gets the measure filter interval
        /// </summary>
        protected virtual ulong FilterInterval
        {
            get
            {
                var domainStep = this.DomainStep as MeasurementStep;
                ulong filterTime = 0;
                // Read only from the domain step; missing means 0.
                if (domainStep.FilterInterval.HasValue)
                {
                    filterTime = (ulong)(domainStep.FilterInterval.Value.TotalMilliseconds / 10);
                }

                return filterTime;
            }
        }

        /// <summary>
        /// Gets the measure sampling time
        /// </summary>
        protected virtual ulong SamplingTime
        {
            get
            {
                var domainStep = this.DomainStep as MeasurementStep;
                // Unlike the other intervals, a missing sampling time defaults to 1 rather than 0.
                ulong samplingTime = 1;
                if (domainStep.SamplingTime.HasValue)
                {
                    samplingTime = (ulong)(domainStep.SamplingTime.Value.TotalMilliseconds / 10);
                }

                return samplingTime;
            }
        }

        /// <summary>
        /// Gets the measure group interval
        /// </summary>
        protected virtual ulong GroupInterval
        {
            get
            {
                ulong groupInterval = 0;
                // Same precedence as MeasureGroupSize: a parameter override first, then the domain
                // step, else 0.
                if (this.MeasurementParameters.MeasureGroupInterval.HasValue)
                {
                    groupInterval = (ulong)(this.MeasurementParameters.MeasureGroupInterval.Value.TotalMilliseconds / 10);
                }
                else if (this.DomainStep is MeasurementStep domainStep)
                {
                    if (domainStep.GroupInterval.HasValue)
                    {
                        groupInterval = (ulong)(domainStep.GroupInterval.Value.TotalMilliseconds / 10);
                    }
                }

                return groupInterval;
            }
        }

        /// <summary>
        /// Shared between CreateMeasureCmd, which fills it, and HandleReplyData, which drains it.
        /// The nth dispensing-end reply is matched to the nth id in MeasurementIteration order.
        /// </summary>
        private Queue<Guid> DispenseStepIds { get; set; }

        /// <summary>
        /// Refills the queue used to track the ids of dispense steps belonging to this measurement step if necessary, currently only refilled when empty.
        /// </summary>
        protected void ReloadDispenseStepIds()
        {
            // Uses the same ordering as CreateMeasureCmd, so a refilled queue repeats the original
            // sequence. For example, with step A at iteration 1 and step B at iteration 3, the
            // replies are matched A, B, A, B and so on.
            this.DispenseStepIds = new Queue<Guid>();
            foreach (var dispStep in this.DispenseStepList.OrderBy(o => o.MeasurementIteration))
            {
                this.DispenseStepIds.Enqueue(dispStep.Id);
            }
        }

        /// <inheritdoc />
        protected override ICommandInformation CreateMeasureCmd()
        {
            CommandType commandType;
            string commandString;
            // Without dispense steps, a plain measure command is sent and no id queue is built.
            if (!this.IsDispenseStep)
            {
                InstrumentCmdParser.ParseCmdMeasure(out commandType, out commandString);
            }
            else
            {
                var dispenseData = new List<Tuple<uint, uint, uint>>();
                // The queue is reset on every command build, so ids left over from an earlier run
                // are discarded.
                this.DispenseStepIds = new Queue<Guid>();
                foreach (var dispenseStep in this.DispenseStepList.OrderBy(o => o.MeasurementIteration))
                {
                    // Each entry holds dispenser number, volume and measurement iteration. The
                    // entries are in iteration order, the same order as the ids queued beside
                    // them.
                    var dispenseDataEntry = new Tuple<uint, uint, uint>(
                        (uint)dispenseStep.Dispenser, 
                        (uint)dispenseStep.Volume, 
                        (uint)dispenseStep.MeasurementIteration);
                    dispenseData.Add(dispenseDataEntry);
                    this.DispenseStepIds.Enqueue(dispenseStep.Id); // Keeping track of the dispense step ids to return as reply in the right order
                }

                InstrumentCmdParser.ParseCmdDispenseMeasure(dispenseData, out commandType, out commandString);
            }

            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        /// <inheritdoc />
        protected override bool HandleReplyData(IResponse response)
        {
            // Only dispensing-end replies to Measure or DispenseMeasure commands are handled here.
            // Ordinary measurement values and all other replies fall through to the base class.
            if (response.CommandType == CommandType.Measure || response.CommandType == CommandType.DispenseMeasure)
            {
                if (InstrumentCmdParser.GetMeasureResponseFormat(response.ResponseString) == InstrumentCmdParser.MEAFormats.DispensingEnd)
                {
                    uint timeStamp;
                    uint dispenser;
                    uint measurementPointX;
                    uint measurementPointY;
                    bool isDispensingEnd;

                    // The parser fills the point coordinates in Y, X order; they are kept apart
                    // here and recombined in GetWellAndWellPoint.
                    InstrumentCmdParser.ParseRpyDispenseMeasureDispensing(
                        response.ResponseString,
                        out dispenser,
                        out timeStamp,
                        out measurementPointY,
                        out measurementPointX,
                        out isDispensingEnd);

                    // Get Measure data
                    IMeasurementData measureData = new MeasurementData
                    {
                        MeasurementValue = 0,
                        RelativeMeasurementTime = (int)timeStamp,
                        PlateId = this.MeasurementParameters.CurrentPlateId
                    };

                    // Get/Reload Step ID
                    if (this.DispenseStepIds.Count == 0)
                    {
                        // An empty queue is refilled instead of failing, so dispensing events
                        // beyond the number of dispense steps cycle through the ids again.
                        this.ReloadDispenseStepIds();
                    }

                    // Ties this dispensing event to a dispense step. StepID is that dispense
                    // step's id, while the run log below carries the measurement step's own id.
                    measureData.StepID = this.DispenseStepIds.Dequeue();

                    uint wellX;
                    uint wellY;
                    int wellPointX;
                    int wellPointY;
                    // Converts the flat plate-wide point into a well and a point within that well,
                    // using the same grid dimensions sent in the define-plate command.
                    this.GetWellAndWellPoint(measurementPointX, measurementPointY, out wellX, out wellY, out wellPointX, out wellPointY);
                    measureData.WellX = (int)wellX;
                    measureData.WellY = (int)wellY;
                    measureData.WellPointX = wellPointX;
                    measureData.WellPointY = wellPointY;
                    response.MeasurementData = measureData;

                    // Get Log Data
                    response.RunLogData = new RunLogData
                    {
                        Severity = Severity.Information,
                        Type = MessageType.DispenseTipAction,
                        IsControlStep = false,
                        Time = DateTime.UtcNow,
                        StepId = this.DomainStep.Id
                    };
                    // Returning true marks the reply as consumed, so the base handler never sees
                    // dispensing-end replies.
                    return true;
                }
            }

            return base.HandleReplyData(response);
        }

        /// <summary>
        /// Creates define plate command for multipoint step
        /// </summary>
        /// <returns>Commands to execute in a list</returns>
        protected ICommandInformation CreateDefinePlateCmd()
        {
            CommandType commandType;
            string commandString;
            // WellXPoints and WellYPoints sent here must match those used later in
            // GetWellAndWellPoint. Otherwise reply coordinates would be split into wells
            // incorrectly.
            InstrumentCmdParser.ParseCmdDefinePlate(
                this.MeasurementParameters.Dimensions.RearLeft,
                this.MeasurementParameters.Dimensions.RearTop,
                this.MeasurementParameters.Dimensions.FrontRight,
                this.MeasurementParameters.Dimensions.FrontBottom,
                this.MeasurementParameters.Dimensions.Columns,
                this.MeasurementParameters.Dimensions.Rows,
                this.WellXPoints,
                this.WellYPoints,
                this.PointDistance,
                this.MeasurementParameters.DispenseOffset,
                out commandType,
                out commandString);

            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        /// <summary>
        /// Create commands for setting measurement parameters.
        /// </summary>
        /// <returns>Measurement parameters commands to execute in a list</returns>
        protected ICommandInformation CreateSetMeasurementParametersCmd()
        {
            // Get commands to be executed
            CommandType commandType;
            string commandString;

            // Times are in hundredths of a second. Movement throws if no measurement order is set,
            // so this command cannot be built without one.
            InstrumentCmdParser.SetMeasureParameters(
                this.MeasureGroupSize,
                this.Movement,
                this.LagTime,
                this.WellInterval,
                this.FilterInterval,
                this.MeasurementParameters.KineticLoopCount,
                this.KineticInterval,
                this.SamplingTime,
                this.GroupInterval,
                out commandType,
                out commandString);

            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        /// <summary>
        /// Create commands to execute to define measurement points.
        /// </summary>
        /// <returns>Measurement points commands to execute in a list</returns>
        protected IEnumerable<ICommandInformation> CreateSelectMeasurePointsCmd()
        {
            List<ICommandInformation> commands = new List<ICommandInformation>();

            // Get commands to be executed
            CommandType commandType;
            // The parser may return several strings, each within SingleCmdMaxLength. All of them
            // share the one command type it reports.
            IEnumerable<string> commandStrings = InstrumentCmdParser.ParseCmdSelectMeasurePoints(
                this.WellPointGrid,
                this.MeasurementParameters.CurrentArea,
                this.MeasurementParameters.Dimensions.Columns,
                this.MeasurementParameters.Dimensions.Rows,
                this.SingleCmdMaxLength,
                out commandType);

            foreach (var commandString in commandStrings)
            {
                commands.Add(new CommandInformation
                {
                    CommandType = commandType,
                    CommandString = commandString
                });
            }

            // Returns a list of commands because some commands could need to be split by the executor if too large to send at once.
            return commands;
        }

        /// <summary>
        /// Creates a command to set Autoprime based on first dispensestep in experiment (only uses prime setting, syringe size is based on each instance and in created in <see cref="CreateSetDispenserParametersCmd()"/>
        /// </summary>
        /// <returns>Autoprime or autoprime off command depending on setting</returns>
        protected ICommandInformation CreateSetAutoPrimeCmd()
        {
            // Uses the first step in list order, not the lowest MeasurementIteration. It returns
            // null when there are no dispense steps, so callers must expect no command.
            var step = this.DispenseStepList?.FirstOrDefault();
            if (step != null)
            {
                return this.CreateSetAutoPrimeCmd(step);
            }

            return null;
        }

        /// <summary>
        /// Creates one command for each dispenser used by the dispense steps.
        /// </summary>
        /// <returns>Set dispense params command defining dispense speed</returns>
        protected IEnumerable<ICommandInformation> CreateSetDispenserParametersCmd()
        {
            // Enumerates DispenseStepList directly, so this relies on dispense steps being
            // present.
            return this.CreateSetDispenserParametersCmd(this.DispenseStepList);
        }

        /// <summary>
        /// Gets measure point coordinates within plate.
        /// </summary>
        /// <param name="measurementPointX">Measurement point x-coordinate</param>
        /// <param name="measurementPointY">Measurement point y-coordinate</param>
        /// <param name="wellX">Well x-coordinate</param>
        /// <param name="wellY">Well y-coordinate</param>
        /// <param name="wellPointX">Well point x-coordinate</param>
        /// <param name="wellPointY">Well point y-coordinate</param>
        protected virtual void GetWellAndWellPoint(
            uint measurementPointX,
            uint measurementPointY,
            out uint wellX,
            out uint wellY,
            out int wellPointX,
            out int wellPointY)
        {
            // Get the actual well and well point coordinates
            uint wellPointXMod;
            uint wellPointYMod;
            // Splits the plate-wide point index into well coordinates and an index within the
            // well's point grid, using the grid's width and height.
            BoolArrayToHexMaskConverter.ConvertMeasurePointToCellAndPoint(
                measurementPointX,
                measurementPointY,
                this.WellXPoints,
                this.WellYPoints,
                out wellX,
                out wellY,
                out wellPointXMod,
                out wellPointYMod);

            if (this.IsMultiPointDistanceRelevant)
            {
                // Maps the grid indices to point coordinates that depend on the point distance. A
                // false result aborts the reply handling with an exception.
                if (!MultipointDistanceCalculator.CalculateWellPointCoordinates(
                    this.MeasurementParameters,
                    wellPointXMod,
                    wellPointYMod,
                    out wellPointX,
                    out wellPointY))
                {
                    throw new ArgumentException("Can not calculate measurement point coordinates");
                }
            }
            else
            {
                // With one point per diameter, or no multipoint, the grid indices are reported as
                // they are.
                wellPointX = (int)wellPointXMod;
                wellPointY = (int)wellPointYMod;
            }
        }

        private static uint CalculateAutoPrimeVolume(AutoPrimeVolume volumeSetting, uint syringeSize)
        {
            // Syringes below 2500 give each setting its own code from 1 to 10 in listed order,
            // with None mapped to 5. Larger syringes collapse to two codes: the small settings and
            // None give 5, and the _less_2500 settings give 10. For example, 700ul gives 4 with a
            // 1000 syringe but 5 with a 2500 syringe.
            if (syringeSize < 2500)
            {
                switch (volumeSetting)
                {
                    case AutoPrimeVolume.PrimeVol_150ul:
                        return 1;
                    case AutoPrimeVolume.PrimeVol_300ul:
                        return 2;
                    case AutoPrimeVolume.PrimeVol_500ul:
                        return 3;
                    case AutoPrimeVolume.PrimeVol_700ul:
                        return 4;
                    case AutoPrimeVolume.PrimeVol_800ul_less_2500:
                        return 5;
                    case AutoPrimeVolume.PrimeVol_900ul_less_2500:
                        return 6;
                    case AutoPrimeVolume.PrimeVol_1100ul_less_2500:
                        return 7;
                    case AutoPrimeVolume.PrimeVol_1300ul_less_2500:
                        return 8;
                    case AutoPrimeVolume.PrimeVol_1500ul_less_2500:
                        return 9;
                    case AutoPrimeVolume.PrimeVol_1700ul_less_2500:
                        return 10;
                    case AutoPrimeVolume.PrimeVol_None:
                        return 5;
                }
            }
            else
            {
                switch (volumeSetting)
                {
                    case AutoPrimeVolume.PrimeVol_150ul:
                    case AutoPrimeVolume.PrimeVol_300ul:
                    case AutoPrimeVolume.PrimeVol_500ul:
                    case AutoPrimeVolume.PrimeVol_700ul:
                    case AutoPrimeVolume.PrimeVol_None:
                        return 5;
                    case AutoPrimeVolume.PrimeVol_800ul_less_2500:
                    case AutoPrimeVolume.PrimeVol_900ul_less_2500:
                    case AutoPrimeVolume.PrimeVol_1100ul_less_2500:
                    case AutoPrimeVolume.PrimeVol_1300ul_less_2500:
                    case AutoPrimeVolume.PrimeVol_1500ul_less_2500:
                    case AutoPrimeVolume.PrimeVol_1700ul_less_2500:
                        return 10;
                }
            }

            // Reached only for enum values that none of the cases cover.
            throw new ArgumentException("Unknown auto prime volume setting");
        }

        private ICommandInformation CreateSetAutoPrimeCmd(DispenseStep step)
        {
            CommandType commandType;
            string commandString;
            // PrimeTip of the chosen step alone decides between the autoprime command and the
            // autoprime-off command.
            if (step.PrimeTip)
            {
                // The syringe size comes from the dispenser whose number matches the step's
                // dispenser.
                var dispenser = this.MeasurementParameters.Dispensers.FirstOrDefault(d => d.Dispenser == step.Dispenser);
                InstrumentCmdParser.SetAutomaticDispenserTipPriming(CalculateAutoPrimeVolume(this.MeasurementParameters.AutoPrimeVolumeSetting, dispenser.SyringeSize)
                    , out commandType, out commandString);
            }
            else
            {
                InstrumentCmdParser.SetAutomaticDispenserTipPrimingOff(out commandType, out commandString);
            }

            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        /// <summary>
        /// Create commands for setting dispenser parameters of dispense steps.
        /// </summary>
        /// <param name="dispenseSteps">Dispense steps, must be same step type later used for dispensing.</param>
        /// <returns>Dispenser parameters commands to execute in a list</returns>
        private IEnumerable<ICommandInformation> CreateSetDispenserParametersCmd(IEnumerable<DispenseStep> dispenseSteps)
        {
            IList<ICommandInformation> commands = new List<ICommandInformation>();

            // Get 1 command for each used dispenser
            IList<int> commandedDispensers = new List<int>();
            // Only the first step seen for each dispenser sets its speed; later steps on the same
            // dispenser are ignored. For example, steps on dispensers 1, 2 and 1 give two
            // commands, built from the first and second steps.
            foreach (DispenseStep dispenseStep in dispenseSteps)
            {
                if (!commandedDispensers.Contains(dispenseStep.Dispenser))
                {
                    commandedDispensers.Add(dispenseStep.Dispenser);
                    commands.Add(this.CreateSetDispenserParametersCmd(dispenseStep));
                }
            }

            return commands;
        }

        /// <summary>
        /// Create commands for setting dispenser parameters of one dispense step.
        /// </summary>
        /// <param name="dispenseStep">Dispense step, must be same step type later used for dispensing.</param>
        /// <returns>Dispenser parameters command to execute</returns>
        private ICommandInformation CreateSetDispenserParametersCmd(DispenseStep dispenseStep)
        {
            uint dispenser = (uint)dispenseStep.Dispenser;

            // Get dispenser parameters from measurement instrument parameters
            CommandType commandType;
            string commandString;
            // Looked up by dispenser number in the measurement parameters. Syringe size and tip
            // type come from there, not from the step.
            var dispenserParams = this.MeasurementParameters.Dispensers.FirstOrDefault(d => d.Dispenser == dispenser);
            uint slope;
            uint startSpeed;
            uint topSpeed;
            uint aspirateSpeed;
            uint cutoffSpeed;

            // Derives slope, start, top, aspirate and cutoff speeds from the step's selected
            // speed, the syringe size and the tip type.
            DispensingSpeedCalculator.GetSpeed(
                dispenseStep.SelectedSpeed,
                dispenserParams.SyringeSize,
                dispenserParams.TipType,
                out slope,
                out startSpeed,
                out topSpeed,
                out aspirateSpeed,
                out cutoffSpeed);

            InstrumentCmdParser.SetDispenserParameters(dispenser, slope, startSpeed, topSpeed, aspirateSpeed, cutoffSpeed, out commandType, out commandString);

            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }

        /// <summary>
        /// Sets _wellPointGrid
        /// </summary>
        private void SetWellPointGrid()
        {
            var step = this.DomainStep as MeasurementStep;

            if (step != null)
            {
                // Only the grid at index 0 is taken; steps that are not MeasurementSteps leave the
                // field unset.
                this._wellPointGrid = step.GetTwoDimensionalWellPointGrid(0);
            }
        }
    }
}
