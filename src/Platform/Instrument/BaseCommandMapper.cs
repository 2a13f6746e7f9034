namespace Brimerel.MIP.Platform.Instrument
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Brimerel.MIP.Platform.Domain;

    /// <summary>
    /// Maps steps and procedures to instrument commands and runs them: each command is sent in
    /// turn, its reply lines are parsed and handed on, and its END line completes it.
    /// </summary>
    public abstract class BaseCommandMapper
    {
        private readonly List<Queue<IInstrumentCommand>> _queues = new List<Queue<IInstrumentCommand>>();

        private readonly object _lock = new object();

        private InstrumentCommand _current;

        private bool _firstReply;

        private bool _running;

        private Timer _timer;

        protected BaseCommandMapper(IInstrument instrument)
        {
            this.Instrument = instrument;
            this.NextCommands = new Queue<Queue<IInstrumentCommand>>();
            if (instrument is BaseInstrument baseInstrument)
            {
                baseInstrument.LineReceived += this.HandleLine;
            }
        }

        /// <summary>
        /// Raised for every reply line once the mapper and the step have handled it.
        /// </summary>
        public event EventHandler<IResponse> ReplyHandled;

        public IInstrument Instrument { get; private set; }

        /// <summary>
        /// Follow-up queues; they run right after the command that queued them.
        /// </summary>
        public Queue<Queue<IInstrumentCommand>> NextCommands { get; private set; }

        /// <summary>
        /// Cancels the steps' reply handling.
        /// </summary>
        public CancellationToken Token { get; set; }

        protected bool HandshakeInProgress { get; set; }

        protected bool ErrorDuringHandshake { get; set; }

        public abstract Queue<IInstrumentCommand> Handshake();

        public abstract Queue<IInstrumentCommand> Byebye(bool isAppShutdown = false);

        public abstract Queue<IInstrumentCommand> PostHandshakeCommands();

        public abstract Queue<IInstrumentCommand> Map(IExecutableStep executableStep);

        public abstract IInstrumentCommand Map(ICommandInformation cmdInfo);

        public abstract Queue<IInstrumentCommand> Map(IInstrumentProcedure procedure);

        public abstract IResponse ParseResponse(string response);

        public abstract bool HandleReplyData(IResponse response);

        /// <summary>
        /// Queues the commands and runs them; replies to them go to the step, if one is given.
        /// </summary>
        public void Execute(Queue<IInstrumentCommand> commands, IExecutableStep step = null)
        {
            foreach (var command in commands.OfType<InstrumentCommand>())
            {
                command.Step = step;
            }

            lock (this._lock)
            {
                this._queues.Add(commands);
            }

            this.RunNext();
        }

        protected abstract string GetCmdString(CommandType cmdType);

        protected abstract void ParseCmdErrorAcknowledge(out CommandType cmdTypeEAK, out string cmdStringEAK);

        protected abstract void HandleTimeout();

        protected abstract void HandshakeDone(bool success = true, int errorCode = 0, string errorMessage = null);

        /// <summary>
        /// Runs before the instrument's own handling of a reply: a temperature report gets a run
        /// log entry while the instrument logs temperatures; the instrument's mapper fills it in.
        /// </summary>
        protected virtual void PreProcessResponse(IResponse response)
        {
            if (response.CommandType == CommandType.SetTemperature && response.HasData && this.Instrument.IsTemperatureLoggingRequired)
            {
                response.RunLogData = new RunLogData { Severity = Severity.Information, Type = MessageType.InstrumentTemperatureChanged, Time = DateTime.UtcNow, StepId = Guid.Empty };
            }
        }

        protected IInstrumentCommand CreateEAKCommand()
        {
            this.ParseCmdErrorAcknowledge(out CommandType commandType, out string commandString);
            return new InstrumentCommand(
                new CommandInformation { CommandType = commandType, CommandString = commandString },
                () => this.Instrument.SendCommand(commandString),
                20000);
        }

        protected IResponse CreateResponse(string response, CommandType commandType, bool isInformationOnly, bool hasData, bool isExecuting, bool isCompleted, bool isError, bool isWarning, int statusCode)
        {
            return new Response
            {
                ResponseString = response,
                CommandType = commandType,
                IsInformationOnly = isInformationOnly,
                HasData = hasData,
                IsExecuting = isExecuting,
                IsCompleted = isCompleted,
                IsError = isError,
                IsWarning = isWarning,
                StatusCode = statusCode
            };
        }

        /// <summary>
        /// Tells the host the procedure starts, and ends it with the first failing command or
        /// after the last one; a failure drops the commands left.
        /// </summary>
        protected Queue<IInstrumentCommand> StartMultipleCommandProcedureExecution(Queue<IInstrumentCommand> queue, InstrumentAsyncProcedures procedure)
        {
            this.Instrument.InstrumentAsyncProcedureStart(procedure);
            if (queue.Count == 0)
            {
                this.Instrument.InstrumentAsyncProcedureDone(procedure, false, 0, string.Empty, null);
                return queue;
            }

            var last = queue.Last();
            foreach (var command in queue.OfType<InstrumentCommand>())
            {
                command.Executed += (s, e) =>
                {
                    var args = (InstrumentCmdEventArgs)e;
                    if (args.IsError || s == last)
                    {
                        queue.Clear();
                        var message = (args.IsError || args.IsWarning) && this.Instrument is BaseInstrument instrument
                            ? instrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning)
                            : string.Empty;
                        this.Instrument.InstrumentAsyncProcedureDone(procedure, args.IsError, args.CompletionStatusCode, message, null);
                    }
                };
            }

            return queue;
        }

        protected void StartTimer(TimeSpan time)
        {
            this.StopTimer();
            this._timer = new Timer(_ => this.TimerElapsed(), null, time, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// The timer ran out: the unanswered command and all queued behind it are dropped, so the
        /// next connection starts afresh, then the mapper handles the timeout.
        /// </summary>
        protected void TimerElapsed()
        {
            lock (this._lock)
            {
                this._current = null;
                this._queues.Clear();
                this.NextCommands.Clear();
            }

            this.HandleTimeout();
        }

        protected void StopTimer()
        {
            this._timer?.Dispose();
            this._timer = null;
        }

        private void RunNext()
        {
            lock (this._lock)
            {
                if (this._running)
                {
                    return;
                }

                this._running = true;
            }

            try
            {
                while (true)
                {
                    InstrumentCommand next;
                    lock (this._lock)
                    {
                        if (this._current != null)
                        {
                            return;
                        }

                        var queue = this._queues.LastOrDefault(q => q.Count > 0);
                        this._queues.RemoveAll(q => q.Count == 0);
                        if (queue == null)
                        {
                            return;
                        }

                        next = (InstrumentCommand)queue.Dequeue();
                        this._current = next;
                        this._firstReply = true;
                    }

                    next.Execute();
                }
            }
            finally
            {
                lock (this._lock)
                {
                    this._running = false;
                }
            }
        }

        private void HandleLine(string line)
        {
            IResponse response;
            try
            {
                response = this.ParseResponse(line);
            }
            catch (Exception)
            {
                this.Instrument.AddInstrumentMessage(line);
                return;
            }

            // Information-only lines (temperature, plate sensing) belong to no command.
            var command = response.IsInformationOnly ? null : this._current;
            if (command != null)
            {
                ((Response)response).CommandId = command.CommandInformation.Id;
            }

            this.PreProcessResponse(response);
            this.HandleReplyData(response);

            // A step fails a reply by returning false; it reports error replies itself.
            if (command?.Step?.HandleReply(response, this.Token) == false && !response.IsError)
            {
                (command.Step as ExecutableStepBase)?.FireErrorEvent(response);
            }

            this.ReplyHandled?.Invoke(this, response);
            if (command == null)
            {
                return;
            }

            if (this._firstReply)
            {
                this._firstReply = false;
                command.FirstReplyAction?.Invoke();
            }

            if (response.IsCompleted)
            {
                command.OnExecuted(new InstrumentCmdEventArgs { IsError = response.IsError, IsWarning = response.IsWarning, CompletionStatusCode = response.StatusCode });
                lock (this._lock)
                {
                    var followUps = this.NextCommands.ToList();
                    this.NextCommands.Clear();
                    followUps.Reverse();
                    this._queues.AddRange(followUps);
                    this._current = null;
                }

                this.RunNext();
            }
        }
    }
}
