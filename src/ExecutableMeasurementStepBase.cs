using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    /// <summary>
    /// Class ExecutableMeasurementStepBase.
    /// </summary>
    public abstract class ExecutableMeasurementStepBase : ExecutableVarioskanFlashStepBase
    {
        #region Fields

        // Notification properties
        private int? _currentIteration;
        /// <summary>
        /// Null means no measurement has arrived yet in this run; -1 is written once all commands
        /// complete, for the closing notification, then null again, so a next run starts afresh.
        /// </summary>
        private int? _currentWellLoopIteration;
        private int? _currentWellIndexInGroup;
        private Guid? _currentPlateId;
        private int? _wellX;
        private int? _wellY;

        #endregion Fields

        #region Protected Properties

        /// <summary>
        /// Gets the measurement parameters.
        /// </summary>
        /// <value>The measurement parameters.</value>
        protected MeasurementParameterContainer MeasurementParameters { get; private set; }
        /// <summary>
        /// Gets a value indicating if kinetic loop executed by the instrument.
        /// </summary>
        /// <value>The value indicating if kinetic loop executed by the instrument.</value>
        protected override bool IsKineticLoopHandledInInstrument =>
            MeasurementParameters.KineticLoopCount > 1;

        /// <summary>
        /// Gets a value indicating if well loop executed by the instrument.
        /// </summary>
        /// <value>The value indicating if well loop executed by the instrument.</value>
        protected override bool IsWellLoopHandledInInstrument =>
            MeasurementParameters.MeasureGroupSize.HasValue;

        /// <summary>
        /// Gets the current iteration number.
        /// </summary>
        /// <value>The current iteration number.</value>
        protected int CurrentInstrumentIteration { get; set; }

        /// <summary>
        /// Gets the kinetic interval.
        /// </summary>
        /// <value>The kinetic interval.</value>
        protected ulong KineticInterval =>
            (ulong)MeasurementParameters.KineticInterval.ToCentiSeconds(10);

        /// <summary>
        /// Current measurement method
        /// </summary>
        protected virtual MeasureMethod MeasureMethod => GetMeasurementMethod(DomainStep);

        #endregion Protected Properties

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="ExecutableMeasurementStepBase" /> class.
        /// </summary>
        /// <param name="measurementParameters">The measurement parameters.</param>
        public ExecutableMeasurementStepBase(MeasurementParameterContainer measurementParameters)
            : base(measurementParameters.DomainStep, measurementParameters.SingleCmdMaxLength,
                  measurementParameters.DefaultTimer, measurementParameters.DispenseSteps)
        {
            MeasurementParameters = measurementParameters;
            // Bottom distance limits are overwritten on every construction, so values set earlier
            // on the shared container do not survive.
            MeasurementParameters.BottomMinDistance = CommonHelpers.ConvertMmToInstrumentUnits(14.4M);
            MeasurementParameters.BottomMaxDistance = CommonHelpers.ConvertMmToInstrumentUnits(29.2M);
            CurrentInstrumentIteration = 0;
        }

        #endregion Constructors

        #region Functions

        /// <summary>
        /// Handles the reply.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="token">The token.</param>
        /// <returns> True if the no error found, false otherwise</returns>
        public override bool HandleReply(IResponse response, CancellationToken token)
        {
            // An error reply makes the result false even if its data parses successfully; a data
            // result can only turn true into false.
            var retVal = !response.IsError;

            if (!IsExecutionStarted && response.IsExecuting)
            {
                HandleStepStart();
            }

            if (response.HasData)
            {
                var result = HandleReplyData(response);
                if (retVal)
                {
                    retVal = result;
                }

                // As handling of "EndDispensing" response can trigger 2 round well loop iteration together
                // The "EndDispensing" response need to skip checking notification because it is handled separately in ExecutablePlateMeasurementStepBase.cs
                if (IsInstrumentLoops && (response.CommandType != CommandType.DispenseMeasure
                    || InstrumentCmdParser.GetMeasureResponseFormat(response.ResponseString) != InstrumentCmdParser.MEAFormats.DispensingEnd))
                {
                    HandleLoopNotifications(response.MeasurementData.Iteration, response.MeasurementData.PlateId,
                        response.MeasurementData.WellX, response.MeasurementData.WellY);
                }
            }
            else
            {
                Replies.Add(response);
                // Replies are matched to the oldest sent command; the queue must not be empty
                // here, or Peek throws.
                var currentCmd = SentCmds.Peek();
                var remove = Replies.FindAll(x => x.CommandId == currentCmd.Id);

                // One dequeue per completed reply for the current command, so duplicate completed
                // replies would dequeue later commands too.
                foreach (var rpy in remove.Where(rpy => rpy.IsCompleted))
                {
                    SentCmds.Dequeue();
                }

                // When every command has completed, the loop indicators are closed with -1 before
                // the step end is raised.
                if (SentCmds.Count == 0)
                {
                    if (IsInstrumentLoops)
                    {
                        _currentIteration = -1;
                        _currentWellLoopIteration = -1;

                        if (IsKineticLoopHandledInInstrument)
                        {
                            Notify(true, false, null);
                        }

                        if (IsWellLoopHandledInInstrument)
                        {
                            Notify(false, true, -1);
                        }

                        _currentIteration = null;
                        _currentWellLoopIteration = null;
                    }

                    HandleStepEnd(token);
                }

                if (response.IsError)
                {
                    // Error handling runs after the step end, so an error reply on the last
                    // command still ends the step first.
                    retVal = HandleError(response);
                    FireErrorEvent(response);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Creates the measure CMD.
        /// </summary>
        /// <returns>ICommandInformation.</returns>
        protected virtual ICommandInformation CreateMeasureCmd()
        {
            InstrumentCmdParser.ParseCmdMeasure(out var cmdType, out var cmdStr);
            return new CommandInformation { CommandType = cmdType, CommandString = cmdStr };
        }

        /// <summary>
        /// Creates the CMD select measurement method.
        /// </summary>
        /// <returns>ICommandInformation.</returns>
        protected ICommandInformation CreateSelectMeasurementMethodCmd()
        {
            return CreateSelectMeasurementMethodCmd(MeasureMethod);
        }

        /// <summary>
        /// Gets the current iteration.
        /// </summary>
        /// <returns>System.Int32.</returns>
        protected virtual int GetCurrentIteration()
            => IsKineticLoopHandledInInstrument ? CurrentInstrumentIteration : (int)MeasurementParameters.CurrentIteration;

        /// <summary>
        /// Handles the settle delay.
        /// </summary>
        /// <param name="cmds"></param>
        /// <param name="phase"></param>
        protected void HandleSettleDelay(List<ICommandInformation> cmds, Phase phase)
        {
            if (MeasurementParameters.UseSettleDelay)
            {
                if (phase == Phase.Before)
                {
                    // Handle measurement parameter TSCF support settle delays for endpoint, cavity endpoint and measure while moving
                    if (MeasureMethod == MeasureMethod.Endpoint || MeasureMethod == MeasureMethod.CavityEndpoint || MeasureMethod == MeasureMethod.MeasureWhileMoving)
                    {
                        cmds.Add(CreatePlateMovementCmd(MeasurementParameters.PlateAcceleration));
                    }
                }
                else if (phase == Phase.After)
                {
                    cmds.Add(CreatePlateMovementCmd(MeasurementParameters.PlateAcceleration, MeasurementParameters.Dimensions.SettleDelay));
                }
            }
        }

        private void HandleLoopNotifications(int iteration, Guid plateId, int wellX, int wellY)
        {
            // Stays null when the host runs the well loop, so listeners receive no well loop
            // count.
            int? wellLoopCount = null;

            if (IsWellLoopHandledInInstrument) // Well Loop is handled by the instrument
            {
                // wellLoopCount must be determined before well loop notification is fired
                // set out of the well loop also fires before the last measurement so
                // wellLoopCount will be suitable
                wellLoopCount = CalculateWellLoopCount();

                if (IsKineticLoopHandledInInstrument)
                {
                    // First reply of the step: both the well loop and the kinetic loop start at
                    // iteration 0.
                    if (!_currentWellLoopIteration.HasValue)
                    {
                        _currentWellLoopIteration = 0;
                        _currentIteration = 0;

                        // Status change {loopA, loopB} = {true, false}, {false, true} - it is opposite to the usual meaning
                        // It changed because of confusing interaction among client app's loop and instrument's loop.
                        // With this return value and the 2 functions in client, it will clear out the unwanted indicator state and make correct indicator status:
                        // Platform.Presentation.ExecutionProgressBarItem.CurrentLoopIterationChanged(false)
                        // Platform.Presentation.CurrentStepIterationViewModel.HandleNotification(true)
                        Notify(false, true, wellLoopCount);
                        Notify(true, false, wellLoopCount);
                    }
                    else if (_currentIteration.Value != iteration) // Kinetic Loop iteration changed
                    {
                        _currentIteration = iteration;
                        // A kinetic iteration resetting to 0 means the instrument moved to the
                        // next group of wells, so the well loop advances first.
                        if (iteration == 0)
                        {
                            ++_currentWellLoopIteration;
                            Notify(false, true, wellLoopCount);
                        }
                        Notify(true, false, wellLoopCount);
                    }
                }
                else // Only well loop
                {
                    if (!_currentWellLoopIteration.HasValue)
                    {
                        _currentWellLoopIteration = 0;
                        _currentWellIndexInGroup = 0;
                        _currentPlateId = plateId;
                        _wellX = wellX;
                        _wellY = wellY;
                        Notify(false, true, wellLoopCount);
                        return;
                    }
                    else if (IsWellChanged(plateId, wellX, wellY))
                    {
                        ++_currentWellIndexInGroup;

                        _currentPlateId = plateId;
                        _wellX = wellX;
                        _wellY = wellY;
                    }

                    // The group is full when the count of well changes reaches MeasureGroupSize;
                    // for example, with 4 wells per group, the fifth distinct well starts well
                    // loop iteration 1.
                    if (_currentWellIndexInGroup.Value == MeasurementParameters.MeasureGroupSize.Value)
                    {
                        _currentWellIndexInGroup = 0;
                        ++_currentWellLoopIteration;
                        Notify(false, true, wellLoopCount);
                    }
                }
            }
            else // Kinetic loop is handled by the instrument and well loop is not
            {
                // Fires only when the reply's iteration differs from the last one, so many wells
                // in one iteration give one notification.
                if (!_currentIteration.HasValue || _currentIteration.Value != iteration)
                {
                    _currentIteration = iteration;
                    Notify(true, false, wellLoopCount);
                }
            }
        }

        /// <summary>
        /// Notifies the about the changed iteration.
        /// </summary>
        private void Notify(bool isKineticIterationChanged, bool isWellLoopIterationChanged, int? wellLoopCount)
        {
            var ea = new StepIterationChangedEventArgs
            {
                IsInsideWellLoop = IsWellLoopHandledInInstrument,
                IsWellLoopIterationChanged = isWellLoopIterationChanged,
                IsKineticIterationChanged = isKineticIterationChanged,
                DomainStepId = DomainStep.Id,
                WellLoopIteration = _currentWellLoopIteration,
                Iteration = isKineticIterationChanged ? _currentIteration.Value : 0,
                IsKineticLoopTimeLimited = false,
                KineticLoopCount = (int)MeasurementParameters.KineticLoopCount,
                WellLoopCount = wellLoopCount
            };

            GetLoopIds(out var kineticLoopStepId, out var wellLoopStepId);

            ea.KineticLoopStepId = kineticLoopStepId;
            ea.WellLoopStepId = wellLoopStepId;

            HandleStepIterationChanged(ea);
        }

        /// <summary>
        /// Calculates the loop count of the well iteration inside kinetic loop.
        /// </summary>
        /// <returns>System.Nullable&lt;System.Int32&gt;.</returns>
        private int? CalculateWellLoopCount()
        {
            int? retVal = null;
            if (IsWellLoopHandledInInstrument)
            {
                // Number of WellLoopCount cycles
                retVal = (int)(MeasurementParameters.CurrentArea.Count() / MeasurementParameters.MeasureGroupSize.Value);
                if ((MeasurementParameters.CurrentArea.Count() % MeasurementParameters.MeasureGroupSize.Value) != 0)
                {
                    retVal = (retVal ?? 0) + 1;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Determines whether [is well changed] [the specified plate identifier].
        /// </summary>
        /// <param name="plateId">The plate identifier.</param>
        /// <param name="wellX">The well x.</param>
        /// <param name="wellY">The well y.</param>
        /// <returns><c>true</c> if [is well changed] [the specified plate identifier]; otherwise, <c>false</c>.</returns>
        private bool IsWellChanged(Guid plateId, int wellX, int wellY)
        {
            // Any unset stored coordinate counts as a change.
            if (_currentPlateId.HasValue && _wellX.HasValue && _wellY.HasValue && _currentPlateId.Value == plateId && _wellX.Value == wellX && _wellY.Value == wellY)
            {
                return false;
            }

            return true;
        }
        #endregion Functions
    }
}
