namespace RcmAgentCommonLib.Service
{
    using System;
    using System.Diagnostics;
    using RcmAgentCommonLib.Config.SerializedContracts;
    using RcmAgentCommonLib.LoggerInterface;
    using RcmAgentCommonLib.Utilities.ProcessMgmt;
    using RcmContract;

    public interface IRcmProcessBasedAgentTaskTunables : IRcmAgentTaskTunables
    {
        /// <summary>
        /// How long after a task's program ends the task runs it again.
        /// </summary>
        TimeSpan ProcessRunInterval { get; }
    }

    /// <summary>
    /// A task whose work is a program of the product: each run prepares the program's inputs, runs
    /// it with the arguments the task gives, waits for it to end and reports how it ended (exit code
    /// 0: success, any other: failure). Under Mono on Unix an .exe is run through mono. TConfig and
    /// TSettings are the agent's configuration and settings types that the derived task works with.
    /// </summary>
    public abstract class RcmProcessBasedAgentTask<TConfig, TSettings, TLogContext> : RcmAgentPeriodicTaskBase<TLogContext>
        where TConfig : ServiceConfigurationSettingsBase
        where TSettings : AgentSettingsBase
        where TLogContext : RcmAgentCommonLogContext, new()
    {
        private readonly IRcmProcessBasedAgentTaskTunables tunables;
        private readonly ProcessCollectionSingleton processes;
        private Process process;

        protected RcmProcessBasedAgentTask(
            IRcmProcessBasedAgentTaskTunables tunables,
            RcmAgentTaskLogContext taskLogContext,
            RcmAgentCommonLogger<TLogContext> logger,
            ProcessCollectionSingleton processes)
            : base(tunables, taskLogContext, logger)
        {
            this.tunables = tunables;
            this.processes = processes;
        }

        /// <summary>
        /// The moniker of the program's run.
        /// </summary>
        protected abstract string ProcessIdentifier { get; }

        protected abstract string ExecutablePath { get; }

        protected abstract string CmdLineArguments { get; }

        /// <summary>
        /// The task's parameters, reported with a failure.
        /// </summary>
        protected abstract string JsonSerializedMsgParams { get; }

        protected override TimeSpan TimeIntervalBetweenRuns => this.tunables.ProcessRunInterval;

        protected abstract void PrepareInputs();

        protected abstract void ActionSpecificCleanup();

        protected override void PerformWorkOneInvocation()
        {
            this.PrepareInputs();
            bool viaMono = Environment.OSVersion.Platform == PlatformID.Unix && this.ExecutablePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            var startInfo = viaMono
                ? new ProcessStartInfo("mono", "\"" + this.ExecutablePath + "\" " + this.CmdLineArguments)
                : new ProcessStartInfo(this.ExecutablePath, this.CmdLineArguments);
            startInfo.UseShellExecute = false;

            this.LoggerInstance.LogInfo($"Starting '{startInfo.FileName} {startInfo.Arguments}' for '{this.Identifier}'.");
            Process started = this.processes.Start(this.ProcessIdentifier, startInfo);
            using (this.process = started)
            {
                started.WaitForExit();
                this.processes.Remove(this.ProcessIdentifier);
                if (this.CancellationToken.IsCancellationRequested)
                {
                    this.LoggerInstance.LogInfo($"The program of '{this.Identifier}' was stopped with the task.");
                }
                else if (started.ExitCode == 0)
                {
                    this.LoggerInstance.LogInfo($"The program of '{this.Identifier}' succeeded.");
                }
                else
                {
                    this.LoggerInstance.LogError($"The program of '{this.Identifier}' failed with exit code {started.ExitCode}. Params: {this.JsonSerializedMsgParams}");
                }
            }

            this.process = null;
        }

        /// <summary>
        /// Ends the running program, so the run ends too.
        /// </summary>
        protected override void SendStopRequestInternal()
        {
            try
            {
                this.process?.Kill();
            }
            catch (Exception exception) when (exception is InvalidOperationException || exception is ObjectDisposedException)
            {
                // It has ended already.
            }
        }

        protected override void CleanupOnTaskCompletion() => this.ActionSpecificCleanup();
    }
}
