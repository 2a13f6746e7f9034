namespace Brimerel.MIP.Platform.Instrument
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Brimerel.MIP.Platform.Domain;

    /// <summary>
    /// A protocol step ready to run: it gives its commands, matches replies to them, and tells
    /// the host when it starts, ends, fails or moves to another loop iteration.
    /// </summary>
    public abstract class ExecutableStepBase : IExecutableStep
    {
        private bool _endRaised;

        protected ExecutableStepBase(IProtocolStep domainStep, IEnumerable<IProtocolStep> dispenseSteps = null)
        {
            this.DomainStep = domainStep;
            this.DispenseSteps = dispenseSteps;
            this.SentCmds = new Queue<ICommandInformation>();
            this.Replies = new List<IResponse>();
        }

        public event EventHandler StepStarted;

        public event EventHandler StepEnded;

        public event EventHandler<IResponse> Error;

        public event EventHandler<StepIterationChangedEventArgs> StepIterationChanged;

        public IProtocolStep DomainStep { get; private set; }

        public IEnumerable<IProtocolStep> DispenseSteps { get; private set; }

        public bool IsExecutionStarted { get; protected set; }

        public bool IsExecuted { get; protected set; }

        public DateTime ExecutionStart { get; protected set; }

        /// <summary>
        /// Least duration of the step in centiseconds; 0 means none.
        /// </summary>
        protected uint DurationCs { get; set; }

        protected Queue<ICommandInformation> SentCmds { get; private set; }

        protected List<IResponse> Replies { get; private set; }

        protected virtual bool IsKineticLoopHandledInInstrument => false;

        protected virtual bool IsWellLoopHandledInInstrument => false;

        protected bool IsInstrumentLoops => this.IsKineticLoopHandledInInstrument || this.IsWellLoopHandledInInstrument;

        /// <summary>
        /// Adds the step's commands to the list and remembers them as sent, leaving out those with
        /// no command string; false when it has none.
        /// </summary>
        public bool GetCommands(List<ICommandInformation> commands)
        {
            var created = this.CreateCommands().Where(c => !string.IsNullOrEmpty(c?.CommandString)).ToList();
            created.ForEach(this.SentCmds.Enqueue);
            commands.AddRange(created);
            return created.Count > 0;
        }

        /// <summary>
        /// Starts the step on its first reply, hands data on, and ends it when every command has
        /// completed. Returns false on an error.
        /// </summary>
        public virtual bool HandleReply(IResponse response, CancellationToken token)
        {
            var retVal = !response.IsError;
            if (!this.IsExecutionStarted)
            {
                this.HandleStepStart();
            }

            if (response.HasData)
            {
                return this.HandleReplyData(response) && retVal;
            }

            if (response.IsCompleted && this.SentCmds.Count > 0 && this.SentCmds.Peek().Id == response.CommandId)
            {
                this.SentCmds.Dequeue();
                if (this.SentCmds.Count == 0)
                {
                    this.HandleStepEnd(token);
                    this.RaiseStepEnded();
                }
            }

            if (response.IsError)
            {
                retVal = this.HandleError(response);
                this.FireErrorEvent(response);
            }

            return retVal;
        }

        public abstract ICommandInformation CreateErrorAcknowledgeCmd();

        public abstract ICommandInformation CreateGetTemperatureCmd();

        protected abstract IEnumerable<ICommandInformation> CreateCommands();

        protected abstract bool HandleReplyData(IResponse response);

        protected virtual void HandleStepStart()
        {
            this.IsExecutionStarted = true;
            this.ExecutionStart = DateTime.UtcNow;
            this.StepStarted?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void HandleStepEnd(CancellationToken token)
        {
            this.IsExecuted = true;
            this.RaiseStepEnded();
        }

        private void RaiseStepEnded()
        {
            if (!this._endRaised)
            {
                this._endRaised = true;
                this.StepEnded?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// An error reply fails the step.
        /// </summary>
        protected virtual bool HandleError(IResponse response)
        {
            return false;
        }

        protected internal void FireErrorEvent(IResponse response)
        {
            this.Error?.Invoke(this, response);
        }

        protected void HandleStepIterationChanged(StepIterationChangedEventArgs args)
        {
            this.StepIterationChanged?.Invoke(this, args);
        }

        /// <summary>
        /// The loop steps the iterations belong to; none are known here.
        /// </summary>
        protected virtual void GetLoopIds(out Guid? kineticLoopStepId, out Guid? wellLoopStepId)
        {
            kineticLoopStepId = null;
            wellLoopStepId = null;
        }
    }
}
