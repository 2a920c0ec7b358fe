/*
 * Runs the reprotect agent as a Windows service whose start and stop drive one periodic
 * ActionsTask. Once the agent is registered, each run of that task refreshes the settings from RCM
 * and turns every known replication-pair and protection-pair action into a signature. It then
 * stops handlers whose signature has gone, passes the new settings to handlers still listed, and
 * starts handlers for new signatures. HandlerFactories both filters the action types and builds
 * each handler.
 */
namespace RcmReprotectAgent.Service
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceProcess;
    using RcmAgentCommonLib.LoggerInterface;
    using RcmAgentCommonLib.Service;
    using RcmContract;
    using RcmReprotectAgent.Config;
    using RcmReprotectAgent.LoggerInterface;

    /// <summary>
    /// The agent's Windows service. While it runs, a periodic task refreshes the settings from RCM
    /// and keeps one action handler running for each action that the settings hold.
    /// </summary>
    public class RcmReprotectAgentService : ServiceBase, IServiceControl
    {
        /// <summary>
        /// The action handlers by the action type that the settings name.
        /// </summary>
        private static readonly Dictionary<string, Func<RcmActionSignature, ReprotectAgentSettings, RcmAgentPeriodicTaskBase<LogContext>>> HandlerFactories =
            new Dictionary<string, Func<RcmActionSignature, ReprotectAgentSettings, RcmAgentPeriodicTaskBase<LogContext>>>
            {
                { "ReprotectDrainLogs", (action, settings) => new DrainActionHandler(action, settings) },
                { "ReprotectSync", (action, settings) => new SyncActionHandler(action, settings) },
                { "ReportVmHealth", (action, settings) => new ReportVmHealthActionHandler(action, settings) },
            };

        /// <summary>
        /// Null until StartInternal runs; StopInternal uses ?. so a stop before any start only logs
        /// the event.
        /// </summary>
        private ActionsTask actionsTask;

        public RcmReprotectAgentService()
        {
            this.ServiceName = ServiceProperties.Instance.ServiceName;
        }

        /// <summary>
        /// Public through IServiceControl, so the same start path can run without the service
        /// control manager calling OnStart.
        /// </summary>
        public void StartInternal()
        {
            this.actionsTask = new ActionsTask();
            this.actionsTask.Start();
            Logger.Instance.LogEvent(RcmAgentEvent.ServiceStarted());
        }

        public void StopInternal()
        {
            this.actionsTask?.Stop();
            Logger.Instance.LogEvent(RcmAgentEvent.ServiceStopped());
        }

        protected override void OnStart(string[] args) => this.StartInternal();

        protected override void OnStop() => this.StopInternal();

        /// <summary>
        /// The actions that the settings hold, each with the handler it needs: those of a disk
        /// (replication pair) and those of a whole machine (protection pair, without disk).
        /// </summary>
        private static IEnumerable<RcmActionSignature> EnumerateActions(ReprotectAgentSettings settings) =>
            settings.ReplicationSettings.SelectMany(machine => machine.Value.RcmReplicationPairActions
                .Where(action => HandlerFactories.ContainsKey(action.ActionType))
                .Select(action => new RcmActionSignature($"{machine.Key}_{action.DiskId}_{action.ActionType}", action.ActionType, machine.Key, action.DiskId))
                .Concat(machine.Value.RcmProtectionPairActions
                    .Where(action => HandlerFactories.ContainsKey(action.ActionType))
                    .Select(action => new RcmActionSignature($"{machine.Key}_{action.ActionType}", action.ActionType, machine.Key, null))));

        /// <summary>
        /// Refreshes the settings and starts, refreshes and stops the action handlers to match them.
        /// </summary>
        private sealed class ActionsTask : RcmAgentPeriodicTaskBase<LogContext>
        {
            private readonly Dictionary<RcmActionSignature, RcmAgentPeriodicTaskBase<LogContext>> handlers =
                new Dictionary<RcmActionSignature, RcmAgentPeriodicTaskBase<LogContext>>();

            public ActionsTask()
                : base(ServiceTunables.Instance, new RcmAgentTaskLogContext(), Logger.Instance)
            {
            }

            public override string TaskType => "ActionsTask";

            public override string Identifier => this.TaskType;

            protected override string ClientRequestId { get; } = Guid.NewGuid().ToString();

            protected override string ActivityId => Constants.WellKnownActivityId.RcmReprotectAgentServiceActivityId;

            protected override string ServiceActivityId => this.ActivityId;

            /// <summary>
            /// Never reports completion, so the task keeps running every SettingsRefreshInterval
            /// (one minute) until it is stopped.
            /// </summary>
            protected override bool IsWorkCompletedInternal => false;

            protected override TimeSpan TimeIntervalBetweenRuns => ServiceTunables.Instance.SettingsRefreshInterval;

            /// <summary>
            /// Until the configuration says the agent is registered, runs are skipped and no
            /// handler is started.
            /// </summary>
            protected override bool IsReadyToRun() => Configurator.Instance.GetConfig().IsRegistered;

            protected override void PerformWorkOneInvocation()
            {
                ReprotectAgentSettings settings;
                try
                {
                    settings = ServiceSettings.Instance.RefreshSettings();
                }
                catch (Exception exception)
                {
                    // A failed refresh falls back to the settings last held. Handlers whose
                    // actions are still present keep running through the failure.
                    this.LoggerInstance.LogException(exception, "Settings refresh failed; the settings held are used.");
                    settings = ServiceSettings.Instance.GetSettings();
                }

                // Built once, so the Except below and the start loop see the same list.
                var actions = EnumerateActions(settings).ToList();
                // ToList copies the stale keys first, because removing from the dictionary while
                // enumerating its Keys would throw.
                foreach (var signature in this.handlers.Keys.Except(actions).ToList())
                {
                    this.LoggerInstance.LogInfo($"Stopping handler of action '{signature}'.");
                    this.handlers[signature].Stop();
                    this.handlers.Remove(signature);
                }

                foreach (var signature in actions)
                {
                    // A handler that is already running gets the new settings instead of a
                    // restart. The cast requires each type that HandlerFactories builds to
                    // implement IRcmActionExecution of ReprotectAgentSettings.
                    if (this.handlers.TryGetValue(signature, out var handler))
                    {
                        ((IRcmActionExecution<ReprotectAgentSettings>)handler).RefreshSettings(settings);
                        continue;
                    }

                    this.LoggerInstance.LogInfo($"Starting handler of action '{signature}'.");
                    // EnumerateActions kept only action types that HandlerFactories holds, so this
                    // lookup finds its key. For example, machine m1, disk d0 and ReprotectSync
                    // give the signature id m1_d0_ReprotectSync and a SyncActionHandler.
                    handler = HandlerFactories[signature.ActionName](signature, settings);
                    // Added before Start, so a handler whose Start throws is still in the
                    // dictionary and later runs treat it as running.
                    this.handlers.Add(signature, handler);
                    handler.Start();
                }
            }

            protected override void MergeLogContext()
            {
            }

            protected override void SendStopRequestInternal()
            {
            }

            /// <summary>
            /// Stops the handlers in order before the task ends.
            /// </summary>
            protected override void CleanupOnTaskCompletion()
            {
                // Stops each handler one after another, then empties the map so it holds no
                // stopped handlers.
                foreach (var handler in this.handlers.Values)
                {
                    handler.Stop();
                }

                this.handlers.Clear();
            }
        }
    }
}
