/*
 * Runs one dispense from the current dispense step list as a plate measurement step with a single
 * point per well. The fixed overrides give the base class a one-point grid with no lag, no filter
 * interval and no multi-point spacing. Group size, movement order and intervals come from the
 * measurement parameters. CreateCommands surrounds the dispense with plate, parameter, point and
 * dispenser setup, and HandleReplyData turns each dispense reply into a zero-valued data record
 * placed at its well.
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

    public class ExecutableDispenseStep : ExecutablePlateMeasurementStepBase
    {
        #region Constructors and Destructors

        public ExecutableDispenseStep(MeasurementParameterContainer measurementParameters)
            : base(measurementParameters)
        {
        }

        #endregion

        #region Properties

        public bool IsActiveInThisIteration
        {
            get
            {
                // Check if iteration is correct
                DispenseStep dispStep = (DispenseStep)base.DomainStep;
                // Steps outside a kinetic loop are always active. Inside a loop,
                // MeasurementIteration counts from 1 while CurrentIteration counts from 0, so a
                // step with MeasurementIteration 3 runs only when CurrentIteration is 2.
                return !dispStep.IsInsideKineticLoop() || dispStep.MeasurementIteration == (MeasurementParameters.CurrentIteration + 1);
            }
        }

        #region ExecutablePlateMeasurementStepBase Overrides

        protected override uint PointDistance
        {
            get
            {
                return 1;
            }
        }

        protected override bool IsMultiPointDistanceRelevant
        {
            get
            {
                return false;
            }
        }

        protected override bool[,] WellPointGrid
        {
            get
            {
                return new bool[1, 1] { { true } };
            }
        }

        protected override uint WellXPoints
        {
            get
            {
                return 1;
            }
        }

        protected override uint WellYPoints
        {
            get
            {
                return 1;
            }
        }

        protected override uint MeasureGroupSize
        {
            get
            {
                uint groupSize = 1;
                if (MeasurementParameters.MeasureGroupSize.HasValue)
                {
                    groupSize = MeasurementParameters.MeasureGroupSize.Value;
                }
                else
                {
                    // Without a configured group size, the whole current area forms one group; for
                    // example, 96 wells give a group size of 96.
                    groupSize = (uint)MeasurementParameters.CurrentArea.Count();
                }

                return groupSize;
            }
        }

        protected override MovementType Movement
        {
            get
            {
                // A measurement order is required here; .Value throws InvalidOperationException
                // when MeasurementOrder is null.
                return MeasurementParameters.MeasurementOrder.Value;
            }
        }

        protected override ulong LagTime
        {
            get
            {
                return 0ul;
            }
        }

        protected override ulong WellInterval
        {
            get
            {
                ulong interval = 0ul;
                if (MeasurementParameters.WellInterval.HasValue)
                {
                    // Converts to centiseconds and truncates, so 250 ms gives 25 and 255 ms also
                    // gives 25. No interval gives 0.
                    interval = (ulong)(MeasurementParameters.WellInterval.Value.TotalMilliseconds / 10.0);
                }

                return interval;
            }
        }

        protected override ulong FilterInterval
        {
            get
            {
                return 0ul;
            }
        }

        protected override ulong SamplingTime
        {
            get
            {
                return 1ul;
            }
        }

        protected override ulong GroupInterval
        {
            get
            {
                ulong interval = 0ul;
                if (MeasurementParameters.MeasureGroupInterval.HasValue)
                {
                    // Uses the same centisecond conversion as WellInterval, so a group interval of
                    // 1.5 s gives 150.
                    interval = (ulong)(MeasurementParameters.MeasureGroupInterval.Value.TotalMilliseconds / 10.0);
                }

                return interval;
            }
        }

        #endregion

        #endregion

        #region Methods

        #region ExecutablePlateMeasurementStepBase Overrides

        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            // create commands for this step

            List<ICommandInformation> commandInformation = new List<ICommandInformation>();

            // Start timer
            if (this.DurationCs > 0)
            {
                // The timer is started and later awaited only when the step has a duration, so the
                // two timer commands appear together or not at all.
                commandInformation.Add(CreateStartTimerCmd(DefaultTimer, DurationCs));
            }

            // Define plate / filter / lamp / sensitivity / scan parameters
            commandInformation.Add(CreateDefinePlateCmd());
            commandInformation.Add(CreateSetMeasurementParametersCmd());

            // setup the areas, wells and points to measure
            commandInformation.AddRange(CreateSelectMeasurePointsCmd());

            // set dispenser parameters
            commandInformation.Add(CreateSetAutoPrimeCmd());

            // Auto-prime and dispenser parameter commands are placed ahead of the dispense command
            // in the list.
            commandInformation.AddRange(CreateSetDispenserParametersCmd());


            // Dispense step.
            commandInformation.Add(CreateDispenseCmd());

            // wait for time to end and stop time
            if (this.DurationCs > 0)
            {
                commandInformation.Add(CreateWaitTimerCmd(DefaultTimer));
            }

            return commandInformation;
        }
        #endregion

        protected ICommandInformation CreateDispenseCmd()
        {
            CommandInformation info = new CommandInformation();
            CommandType cmdType;
            string cmdStr;
            // Only the first dispense step in the list is dispensed, and First throws
            // InvalidOperationException when the list is empty. Dispenser and volume are cast to
            // uint for the parser.
            DispenseStep step = this.DispenseStepList.First();
            InstrumentCmdParser.ParseCmdDispense((uint)step.Dispenser, (uint)step.Volume, out cmdType, out cmdStr);
            info.CommandType = cmdType;
            info.CommandString = cmdStr;

            return info;
        }

        protected override bool HandleReplyData(IResponse response)
        {
            if (response.CommandType == CommandType.Dispense)
            {
                uint dispenser, relTime, column, row;
                // The reply gives the row before the column, while GetWellAndWellPoint takes the
                // column (x) first.
                InstrumentCmdParser.ParseRpyDispense(response.ResponseString, out dispenser, out relTime, out row, out column);

                IMeasurementData data = new MeasurementData();
                // Dispensing gives no reading, so the value is 0. The record carries the reply's
                // relative time and well position.
                data.MeasurementValue = 0;
                data.RelativeMeasurementTime = (int)relTime;
                data.PlateId = MeasurementParameters.CurrentPlateId;
                data.StepID = base.DomainStep.Id;

                uint wellX;
              
                uint wellY;
                int wellXPoint;
                int wellYPoint;
                GetWellAndWellPoint(column, row, out wellX, out wellY, out wellXPoint, out wellYPoint);

                data.WellX = (int)wellX;
                data.WellY = (int)wellY;
                data.WellPointX = wellXPoint;
                data.WellPointY = wellYPoint;
                response.MeasurementData = data;
            }

            // Every reply, dispense or not, is reported as handled.
            return true;
        }

        #endregion
    }
}
