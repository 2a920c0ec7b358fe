namespace RcmAgentCommonLib.Service
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using global::LoggerInterface;
    using RcmAgentCommonLib.LoggerInterface;

    /// <summary>
    /// A task that runs its work again and again, with a pause between runs, until its work is
    /// completed or it is stopped.
    /// </summary>
    public abstract class RcmAgentPeriodicTaskBase<TLogContext>
        where TLogContext : RcmAgentCommonLogContext, new()
    {
        private readonly IRcmAgentTaskTunables tunables;
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private Task task;

        protected RcmAgentPeriodicTaskBase(
            IRcmAgentTaskTunables tunables,
            RcmAgentTaskLogContext taskLogContext,
            RcmAgentCommonLogger<TLogContext> logger)
        {
            this.tunables = tunables;
            this.TaskLogContext = taskLogContext;
            this.LoggerInstance = logger;
        }

        public abstract string TaskType { get; }

        public abstract string Identifier { get; }

        public bool IsRunning => this.task != null && !this.task.IsCompleted;

        public bool IsWorkCompleted => this.IsWorkCompletedInternal;

        protected RcmAgentCommonLogger<TLogContext> LoggerInstance { get; }

        protected RcmAgentTaskLogContext TaskLogContext { get; }

        protected CancellationToken CancellationToken => this.cancellationTokenSource.Token;

        protected abstract string ClientRequestId { get; }

        protected abstract string ActivityId { get; }

        protected abstract string ServiceActivityId { get; }

        protected abstract bool IsWorkCompletedInternal { get; }

        protected abstract TimeSpan TimeIntervalBetweenRuns { get; }

        public void Start()
        {
            this.task = Task.Factory.StartNew(this.Run, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Asks the task to stop and waits, up to the tunables' stop timeout, for its run to end.
        /// </summary>
        public void Stop()
        {
            this.cancellationTokenSource.Cancel();
            this.SendStopRequestInternal();
            if (this.task != null && !this.task.Wait(this.tunables.TaskStopTimeout))
            {
                this.LoggerInstance.LogWarning($"Task '{this.Identifier}' did not stop within {this.tunables.TaskStopTimeout}.");
            }
        }

        /// <summary>
        /// Sets the task's ids on its thread's log context, then what the task adds.
        /// </summary>
        protected void SetLogContext()
        {
            this.TaskLogContext.ClientRequestId = this.ClientRequestId;
            this.TaskLogContext.ActivityId = this.ActivityId;
            this.TaskLogContext.ServiceActivityId = this.ServiceActivityId;
            this.LoggerInstance.MergeLogContext(new TLogContext
            {
                ClientRequestId = this.ClientRequestId,
                ActivityId = Guid.Parse(this.ActivityId),
                ServiceActivityId = this.ServiceActivityId,
            });
            this.MergeLogContext();
        }

        protected abstract void PerformWorkOneInvocation();

        protected abstract void MergeLogContext();

        protected abstract bool IsReadyToRun();

        protected abstract void SendStopRequestInternal();

        protected abstract void CleanupOnTaskCompletion();

        private void Run()
        {
            this.SetLogContext();
            this.LoggerInstance.LogInfo($"Task '{this.Identifier}' started.");

            try
            {
                while (!this.CancellationToken.IsCancellationRequested && !this.IsWorkCompletedInternal)
                {
                    try
                    {
                        if (this.IsReadyToRun())
                        {
                            this.PerformWorkOneInvocation();
                        }
                    }
                    catch (Exception exception)
                    {
                        this.LoggerInstance.LogException(exception, $"Run of task '{this.Identifier}' failed.");
                    }

                    this.CancellationToken.WaitHandle.WaitOne(this.TimeIntervalBetweenRuns);
                }
            }
            finally
            {
                this.CleanupOnTaskCompletion();
                this.LoggerInstance.LogInfo($"Task '{this.Identifier}' ended.");
            }
        }
    }
}
