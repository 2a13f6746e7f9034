/*
 * Contracts the command mapper works through. Steps and procedures become commands for the reader,
 * and each reply line is parsed into an IResponse and passed to the step running that command. The
 * host instrument is told when a procedure starts and ends. Replies are tied to their command
 * through CommandId, and the mapper starts the next command only after a reply with IsCompleted
 * set.
 */
namespace Brimerel.MIP.Platform.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// The line to a reader: commands go out as text lines, replies come back as received text.
    /// </summary>
    public interface IInstrumentCommunication
    {
        event Action<string> DataReceived;

        void Send(string command);
    }

    /// <summary>
    /// Receives the driver's log lines.
    /// </summary>
    public interface ILog
    {
        void Write(string category, string message);
    }

    /// <summary>
    /// A command queued for the instrument.
    /// </summary>
    public interface IInstrumentCommand
    {
        ICommandInformation CommandInformation { get; }

        void Execute();
    }

    public interface ICommandInformation
    {
        int Id { get; }

        CommandType CommandType { get; }

        string CommandString { get; }
    }

    /// <summary>
    /// One reply line of the instrument, classified.
    /// </summary>
    public interface IResponse
    {
        string ResponseString { get; }

        CommandType CommandType { get; }

        int CommandId { get; }

        /// <summary>
        /// Set for lines such as temperature or plate-sensing reports; the mapper attaches such a
        /// line to no command, so it gets no CommandId and cannot complete one.
        /// </summary>
        bool IsInformationOnly { get; }

        bool HasData { get; }

        bool IsExecuting { get; }

        /// <summary>
        /// The mapper treats this as the end of the current command: it raises the command's
        /// Executed with IsError, IsWarning and StatusCode, then starts the next queued command.
        /// </summary>
        bool IsCompleted { get; }

        bool IsError { get; }

        bool IsWarning { get; }

        int StatusCode { get; }

        double IncubatorTemperature { get; set; }

        /// <summary>
        /// The mapper fills this in for a SetTemperature reply with data while
        /// IsTemperatureLoggingRequired is true.
        /// </summary>
        RunLogData RunLogData { get; set; }

        IMeasurementData MeasurementData { get; set; }
    }

    public interface IInstrumentProcedure
    {
        InstrumentAsyncProcedures Procedure { get; }
    }

    public interface IExecutableStep
    {
        event EventHandler<IResponse> Error;

        event EventHandler<StepIterationChangedEventArgs> StepIterationChanged;

        IProtocolStep DomainStep { get; }

        bool IsExecuted { get; }

        bool GetCommands(List<ICommandInformation> commands);

        /// <summary>
        /// Returning false fails the reply; the mapper then raises the step's Error only when the
        /// reply is not IsError, as the step reports error replies itself.
        /// </summary>
        bool HandleReply(IResponse response, CancellationToken token);
    }

    /// <summary>
    /// The instrument as the command mapper sees it.
    /// </summary>
    public interface IInstrument
    {
        bool TakingCommands { get; set; }

        bool IsTemperatureLoggingRequired { get; }

        void SendCommand(string command);

        /// <summary>
        /// Receives reply lines that the mapper could not parse.
        /// </summary>
        void AddInstrumentMessage(string message);

        void AddInstrumentStatusCode(int statusCode);

        IEnumerable<IDispenserParameters> GetDispenserParameters();

        void SetHandshakeDone(bool success = true, bool hasError = false, int errorCode = 0, string errorMessage = null);

        void InstrumentAsyncProcedureStart(InstrumentAsyncProcedures procedure);

        void InstrumentAsyncProcedureeProgress(InstrumentAsyncProcedures procedure, bool isError, int statusCode);

        /// <summary>
        /// The multi-command procedure path calls this on the first failing command or after the
        /// last one; there reports is null.
        /// </summary>
        void InstrumentAsyncProcedureDone(InstrumentAsyncProcedures procedure, bool isError, int statusCode, string message, List<ReportData> reports);
    }
}
