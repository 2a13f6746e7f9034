/*
 * Base for an instrument driver on a communication line. Commands go out through SendCommand,
 * which logs them with the direction "->" before handing them to IInstrumentCommunication. Each
 * block of received data goes to the subclass's HandleResponse, and every line it returns is
 * raised on LineReceived in order. Subclasses report through FireHandshakeDoneEvent and the
 * procedure methods, which only raise HandshakeDone or ProcedureChanged with arguments built from
 * their parameters. Start-up check results, messages and status codes gather in collections that
 * the subclass fills and the host reads.
 */
namespace Brimerel.MIP.Platform.Instrument
{
    using System;
    using System.Collections.Generic;
    using Brimerel.MIP.Platform.Domain;

    /// <summary>
    /// Handshake result as the host receives it.
    /// </summary>
    public class HandshakeDoneEventArgs : EventArgs
    {
        public bool Success { get; set; }

        public bool HasError { get; set; }

        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public bool AllStartupChecksDone { get; set; }

        public InstrumentCompatibility Compatibility { get; set; }

        public IList<StartupCheckItem> NotPassedChecks { get; set; }
    }

    /// <summary>
    /// Start, progress or end of an instrument procedure as the host receives it.
    /// </summary>
    public class InstrumentProcedureEventArgs : EventArgs
    {
        public InstrumentAsyncProcedures Procedure { get; set; }

        public bool IsDone { get; set; }

        public bool IsError { get; set; }

        public int StatusCode { get; set; }

        public string Message { get; set; }

        public List<ReportData> Reports { get; set; }
    }

    /// <summary>
    /// An instrument on a communication line: sends command lines, hands reply lines on and tells
    /// the host about the handshake and procedures.
    /// </summary>
    public abstract class BaseInstrument : IInstrument
    {
        private readonly IInstrumentCommunication _communication;

        private readonly ILog _log;

        /// <summary>
        /// The three collections are created only here, so references handed out to callers stay
        /// valid for the life of the instrument.
        /// </summary>
        protected BaseInstrument(IInstrumentCommunication communication, ILog log)
        {
            this._communication = communication;
            this._log = log;
            this.StartupChecks = new Dictionary<int, StartupCheckItem>();
            this.InstrumentMessages = new List<string>();
            this.InstrumentStatusCodes = new List<int>();
            // Subscribing in the constructor means data is handled from the first delivery.
            // HandleResponse must return a list, not null, because ForEach runs on its result. A
            // handler added to LineReceived later sees only the lines that arrive after it.
            communication.DataReceived += data => this.HandleResponse(data).ForEach(line => this.LineReceived?.Invoke(line));
        }

        public event Action<string> LineReceived;

        public event EventHandler<HandshakeDoneEventArgs> HandshakeDone;

        public event EventHandler<InstrumentProcedureEventArgs> ProcedureChanged;

        public string Name { get; set; }

        public string SerialNumber { get; set; }

        public uint MajorVersion { get; set; }

        public uint MinorVersion { get; set; }

        public uint Build { get; set; }

        public InstrumentType Type { get; protected set; }

        /// <summary>
        /// The connection tests show this true after a successful handshake and false after Byebye
        /// or a timed-out handshake.
        /// </summary>
        public bool TakingCommands { get; set; }

        public bool IsTemperatureLoggingRequired { get; protected set; }

        public Brimerel.MIP.Platform.Domain.Instrument InstrumentFromDb { get; set; }

        public IDictionary<int, StartupCheckItem> StartupChecks { get; private set; }

        public List<string> InstrumentMessages { get; private set; }

        public List<int> InstrumentStatusCodes { get; private set; }

        public abstract InstrumentCompatibility Compatibility { get; }

        public abstract uint PlateTrayCode { get; }

        public abstract bool IsSpectralSensitivityCorrectionOn { get; }

        public abstract bool IsPlateIn { get; }

        public abstract bool IsWasteWellsInserted { get; }

        /// <summary>
        /// Only the logged copy has its trailing whitespace, such as a line terminator, removed;
        /// the command is sent unchanged.
        /// </summary>
        public virtual void SendCommand(string command)
        {
            this.WriteToLog("->", command.TrimEnd());
            this._communication.Send(command);
        }

        public abstract Brimerel.MIP.Platform.Domain.Instrument GetInstrument();

        public abstract bool PostHandshakeModelUpdate(Brimerel.MIP.Platform.Domain.Instrument instrumentFromDb);

        public abstract IEnumerable<IDispenserParameters> GetDispenserParameters();

        public abstract bool IsDispenserInstalled(uint dispenser);

        public abstract IEnumerable<uint> GetPrimedDispensers();

        public abstract void SetHandshakeDone(bool success = true, bool hasError = false, int errorCode = 0, string errorMessage = null);

        public abstract string GetErrorMessage(int errorCode, bool isError, bool isWarning, bool prefix = true);

        public void AddInstrumentMessage(string message)
        {
            this.InstrumentMessages.Add(message);
        }

        public void AddInstrumentStatusCode(int statusCode)
        {
            this.InstrumentStatusCodes.Add(statusCode);
        }

        public void ClearStartupChecks()
        {
            this.StartupChecks.Clear();
        }

        /// <summary>
        /// Overwrites any earlier entry for the same check number, so each check keeps only its
        /// latest status.
        /// </summary>
        public void SetStartupCheck(int check, CheckStatus status)
        {
            this.StartupChecks[check] = new StartupCheckItem(check, status);
        }

        /// <summary>
        /// Only Procedure is set, so IsDone and IsError are false, StatusCode is 0 and Reports is
        /// null.
        /// </summary>
        public void InstrumentAsyncProcedureStart(InstrumentAsyncProcedures procedure)
        {
            this.ProcedureChanged?.Invoke(this, new InstrumentProcedureEventArgs { Procedure = procedure });
        }

        public void InstrumentAsyncProcedureeProgress(InstrumentAsyncProcedures procedure, bool isError, int statusCode)
        {
            this.ProcedureChanged?.Invoke(this, new InstrumentProcedureEventArgs { Procedure = procedure, IsError = isError, StatusCode = statusCode });
        }

        /// <summary>
        /// This is the only event with IsDone true; the dispensing tests take the last such event
        /// as a procedure's outcome.
        /// </summary>
        public void InstrumentAsyncProcedureDone(InstrumentAsyncProcedures procedure, bool isError, int statusCode, string message, List<ReportData> reports)
        {
            this.ProcedureChanged?.Invoke(this, new InstrumentProcedureEventArgs { Procedure = procedure, IsDone = true, IsError = isError, StatusCode = statusCode, Message = message, Reports = reports });
        }

        /// <summary>
        /// Raises HandshakeDone on the calling thread before returning, and does nothing when no
        /// handler is attached.
        /// </summary>
        protected void FireHandshakeDoneEvent(bool success, bool hasError, int errorCode, string errorMessage, bool allStartupChecksDone, InstrumentCompatibility compatibility, IList<StartupCheckItem> notPassedChecks)
        {
            this.HandshakeDone?.Invoke(this, new HandshakeDoneEventArgs
            {
                Success = success,
                HasError = hasError,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage,
                AllStartupChecksDone = allStartupChecksDone,
                Compatibility = compatibility,
                NotPassedChecks = notPassedChecks
            });
        }

        /// <summary>
        /// A null log is allowed, as the tests pass one, and then nothing is written.
        /// </summary>
        protected void WriteToLog(string direction, string line)
        {
            this._log?.Write(direction, line);
        }

        /// <summary>
        /// Receives each raw block of data and returns the lines to raise on LineReceived; an empty
        /// list raises nothing.
        /// </summary>
        protected abstract List<string> HandleResponse(string response);
    }
}
