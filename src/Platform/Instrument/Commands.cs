/*
 * Describes instrument commands, their runs and their replies. CommandInformation holds a
 * command's type and text and gives each instance an Id from a counter shared by all instances.
 * InstrumentCommand pairs that information with a send action. Execute raises Executing and then
 * sends, and the internal OnExecuted raises Executed with the completion status. Response carries
 * one classified reply line, whose CommandId ties it back to a CommandInformation.Id.
 * MeasurementData holds a measured well value.
 */
namespace Brimerel.MIP.Platform.Instrument
{
    using System;
    using System.Threading;
    using Brimerel.MIP.Platform.Domain;

    /// <summary>
    /// What a command is and the text it sends; every instance gets its own Id.
    /// </summary>
    public class CommandInformation : ICommandInformation
    {
        /// <summary>
        /// Shared by all instances and changed only through Interlocked, so constructors running on
        /// different threads never get the same Id.
        /// </summary>
        private static int _lastId;

        public CommandInformation()
        {
            // Increment returns the new value, so the first instance gets 1, the next 2, and so
            // on.
            this.Id = Interlocked.Increment(ref _lastId);
        }

        /// <summary>
        /// ExecutableStepBase ends a command only when a completed reply's CommandId equals the Id
        /// at the head of its sent queue.
        /// </summary>
        public int Id { get; private set; }

        public CommandType CommandType { get; set; }

        public string CommandString { get; set; }
    }

    /// <summary>
    /// Completion of a command: its END status.
    /// </summary>
    public class InstrumentCmdEventArgs : EventArgs
    {
        public bool IsError { get; set; }

        public bool IsWarning { get; set; }

        public int CompletionStatusCode { get; set; }
    }

    /// <summary>
    /// A queued command: the action that sends it, and the events of its run.
    /// </summary>
    public class InstrumentCommand : IInstrumentCommand
    {
        private readonly Action _send;

        /// <summary>
        /// The send action is stored, not run. Execute calls it each time, so executing twice sends
        /// the command twice.
        /// </summary>
        public InstrumentCommand(ICommandInformation commandInformation, Action send, double timeout)
        {
            this.CommandInformation = commandInformation;
            this._send = send;
            this.Timeout = timeout;
        }

        public event EventHandler Executing;

        public event EventHandler Executed;

        public ICommandInformation CommandInformation { get; private set; }

        public double Timeout { get; private set; }

        /// <summary>
        /// Runs on the command's first reply.
        /// </summary>
        public Action FirstReplyAction { get; set; }

        internal IExecutableStep Step { get; set; }

        public void Execute()
        {
            // Handlers run before the send action starts.
            this.Executing?.Invoke(this, EventArgs.Empty);
            this._send();
        }

        /// <summary>
        /// Executed is raised only through this method, and the completion arguments are passed on
        /// as the event's EventArgs.
        /// </summary>
        internal void OnExecuted(InstrumentCmdEventArgs args)
        {
            this.Executed?.Invoke(this, args);
        }
    }

    /// <summary>
    /// One classified reply line.
    /// </summary>
    public class Response : IResponse
    {
        public string ResponseString { get; set; }

        public CommandType CommandType { get; set; }

        /// <summary>
        /// Set to the Id of the CommandInformation this reply answers.
        /// </summary>
        public int CommandId { get; set; }

        public bool IsInformationOnly { get; set; }

        public bool HasData { get; set; }

        public bool IsExecuting { get; set; }

        public bool IsCompleted { get; set; }

        public bool IsError { get; set; }

        public bool IsWarning { get; set; }

        public int StatusCode { get; set; }

        public double IncubatorTemperature { get; set; }

        public RunLogData RunLogData { get; set; }

        public IMeasurementData MeasurementData { get; set; }
    }

    /// <summary>
    /// One measured value of a well.
    /// </summary>
    public class MeasurementData : IMeasurementData
    {
        public double MeasurementValue { get; set; }

        public bool Saturation { get; set; }

        public int ExcitationWavelength { get; set; }

        public int EmissionWavelength { get; set; }

        public bool NoFilterUsed { get; set; }

        public int WellX { get; set; }

        public int WellY { get; set; }

        public int WellPointX { get; set; }

        public int WellPointY { get; set; }

        public int Iteration { get; set; }

        public int RelativeMeasurementTime { get; set; }

        public Guid PlateId { get; set; }

        public Guid StepID { get; set; }
    }
}
