/*
 * Runs a derived task's work on its own thread until the work is completed or the task is stopped.
 * Start launches Run, which sets the thread's log context once and then loops: if IsReadyToRun, it
 * records a heartbeat and calls PerformWorkOneInvocation, then pauses for TimeIntervalBetweenRuns.
 * Stop cancels the shared token, lets the derived task interrupt the run in progress, and waits up
 * to TaskStopTimeout. CleanupOnTaskCompletion runs once the loop ends.
 */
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
        /// <summary>
        /// Shared by Stop and Run: its token ends the loop, and its wait handle cuts the pause
        /// between runs short.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Null until Start, so a Stop before Start only cancels and does not wait.
        /// </summary>
        private Task task;

        protected RcmAgentPeriodicTaskBase(
            IRcmAgentTaskTunables tunables,
            RcmAgentTaskLogContext taskLogContext,
            RcmAgentCommonLogger<TLogContext> logger)
        {
            this.Tunables = tunables;
            this.LoggerInstance = logger;
        }

        public abstract string TaskType { get; }

        public abstract string Identifier { get; }

        /// <summary>
        /// When the task last showed that its run is making progress.
        /// </summary>
        public DateTime LastHeartbeatUtc { get; private set; } = DateTime.UtcNow;

        protected IRcmAgentTaskTunables Tunables { get; }

        /// <summary>
        /// The log context of the task's thread.
        /// </summary>
        protected TLogContext LogContext => this.LoggerInstance.GetLogContext();

        protected RcmAgentCommonLogger<TLogContext> LoggerInstance { get; }

        protected CancellationToken CancellationToken => this.cancellationTokenSource.Token;

        protected abstract string ClientRequestId { get; }

        protected abstract string ActivityId { get; }

        protected abstract string ServiceActivityId { get; }

        protected abstract bool IsWorkCompletedInternal { get; }

        protected abstract TimeSpan TimeIntervalBetweenRuns { get; }

        public void Start()
        {
            // LongRunning asks the scheduler for a dedicated thread, since Run blocks for the
            // task's whole life.
            this.task = Task.Factory.StartNew(this.Run, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Asks the task to stop and waits, up to the tunables' stop timeout, for its run to end.
        /// </summary>
        public void Stop()
        {
            // Cancelling before the stop request means that once the current run is interrupted,
            // the loop sees the cancellation and starts no further run.
            this.cancellationTokenSource.Cancel();
            this.SendStopRequestInternal();
            // If the run does not end within the timeout, Stop only logs a warning and returns.
            if (this.task != null && !this.task.Wait(this.Tunables.TaskStopTimeout))
            {
                this.LoggerInstance.LogWarning($"Task '{this.Identifier}' did not stop within {this.Tunables.TaskStopTimeout}.");
            }
        }

        /// <summary>
        /// Sets the task's ids on its thread's log context, then what the task adds.
        /// </summary>
        protected void SetLogContext()
        {
            // ActivityId must parse as a GUID; otherwise Guid.Parse throws here, before the loop
            // starts.
            this.LoggerInstance.MergeLogContext(new TLogContext
            {
                ClientRequestId = this.ClientRequestId,
                ActivityId = Guid.Parse(this.ActivityId),
                ServiceActivityId = this.ServiceActivityId,
            });
            this.MergeLogContext();
        }

        protected void UpdateTaskHeartbeat()
        {
            this.LastHeartbeatUtc = DateTime.UtcNow;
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
                // Checked before every run, so a task whose work is already completed never runs
                // at all.
                while (!this.CancellationToken.IsCancellationRequested && !this.IsWorkCompletedInternal)
                {
                    try
                    {
                        // A task that is not ready records no heartbeat and just waits for the
                        // next interval.
                        if (this.IsReadyToRun())
                        {
                            this.UpdateTaskHeartbeat();
                            this.PerformWorkOneInvocation();
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failed run does not end the task; the next run comes after the usual
                        // pause.
                        this.LoggerInstance.LogException(exception, $"Run of task '{this.Identifier}' failed.");
                    }

                    // Cancel signals this handle, so a Stop cuts the pause short: with a 5-minute
                    // interval, a Stop 10 seconds in ends the wait at once.
                    this.CancellationToken.WaitHandle.WaitOne(this.TimeIntervalBetweenRuns);
                }
            }
            finally
            {
                // In finally, so cleanup also runs when the loop condition itself throws.
                this.CleanupOnTaskCompletion();
                this.LoggerInstance.LogInfo($"Task '{this.Identifier}' ended.");
            }
        }
    }
}
