using LoggerInterface;
using RcmContract;
using RcmAgentCommonLib.Service;
using RcmReprotectAgent.LoggerInterface;
using System.Collections.Generic;
using System;
using RcmAgentCommonLib.LoggerInterface;
using RcmAgentCommonLib.Utilities;
using System.IO;
using RcmCommonUtils;
using System.Linq;
using RcmReprotectAgent.Config;
using RcmReprotectAgent.Config.SerializedContracts;
using RcmReprotectAgent.Utilities;

namespace RcmReprotectAgent.Service
{
    /// <summary>
    /// Class responsible for handling the <see cref="ReportVmHealthAction"/> job
    /// sent down from the RCM service.
    /// </summary>
    /// <remarks>
    /// This class needs to be thread-safe.
    /// This class should not re-throw any exception. (This simplifies
    /// error handling by the caller)
    /// </remarks>
    public sealed class ReportVmHealthActionHandler : RcmAgentPeriodicTaskBase<LogContext>, IRcmActionExecution<ReprotectAgentSettings>
    {
        /// <summary>
        /// Lock object to synchronize read/write access to agent settings
        /// </summary>
        private readonly object agentSettingsLockObject = new object();

        /// <summary>
        /// Message sender for sending health messages
        /// </summary>
        private HealthMessageSender<ServiceConfigurationSettings, LogContext, ReprotectAgentSettings> healthMessageSender;

        /// <summary>
        /// The client request id to be used by the action handler.
        /// </summary>
        private string clientRequestId = Guid.NewGuid().ToString();

        /// <summary>
        /// Initializes a new instance of the <see cref="ReportVmHealthActionHandler"/> class.
        /// </summary>
        /// <param name="rcmAction">The rcm action received from RCM service</param>
        /// <param name="agentSettings">The agent settings for the associated state</param>
        public ReportVmHealthActionHandler(
            RcmActionSignature rcmAction,
            ReprotectAgentSettings agentSettings)
            : base(
            ServiceTunables.Instance,
            new RcmAgentTaskLogContext(),
            RcmReprotectAgent.LoggerInterface.Logger.Instance)
        {
            // The action signature is fixed for the handler's lifetime; its SourceMachineId keys
            // every settings lookup below.
            this.RcmActionSignature = rcmAction;
            this.ReportVmHealthActionTunables = ServiceTunables.Instance;
            lock (agentSettingsLockObject)
            {
                // Only the refreshed slot is written here; InitializeActionHandlerPayload copies
                // it into AgentSettingsInUse under the same lock.
                RefreshedAgentSettings = agentSettings;
            }
            ProtectedDiskIdsToAppliedLogsStatusFilePath = new Dictionary<string, string>();
            ReplicationStateRootFolderPath = Configurator.Instance.GetReplicationStateRootFolderPath();
            // Builds the disk map, drain list and message sender from the initial settings, so a
            // missing source machine entry fails construction rather than the first run.
            InitializeActionHandlerPayload();
        }

        /// <summary>
        /// Gets a value indicating whether settings refresh is requested
        /// </summary>
        public bool IsSettingsRefreshRequested
        {
            // Always false; this handler takes new settings only through RefreshSettings.
            get { return false; }
        }

        /// <summary>
        /// Gets the type of the agent task
        /// </summary>
        public override sealed string TaskType
        {
            get
            {
                return this.RcmActionSignature.ActionName;
            }
        }

        /// <summary>
        /// Gets the unique identifier of the agent task
        /// </summary>
        public override string Identifier
        {
            get
            {
                return this.RcmActionSignature.ToString();
            }
        }

        /// <summary>
        /// Gets the ClientRequestId to use for action handler level tracing.
        /// </summary>
        protected override string ClientRequestId
        {
            get
            {
                return clientRequestId;
            }
        }

        /// <summary>
        /// Gets the activity id to be used while logging into service logs for this agent task
        /// </summary>
        protected sealed override string ActivityId
        {
            get
            {
                return @"71AF9632-FB8D-4275-9595-7EE629A7543B";
            }
        }

        /// <summary>
        /// Gets the activity id to be used for inter-service communication for this agent task
        /// </summary>
        protected sealed override string ServiceActivityId
        {
            get
            {
                return this.ActivityId;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the work is completed
        /// </summary>
        protected sealed override bool IsWorkCompletedInternal
        {
            get
            {
                // This execution of this handler is controlled by the total instances of this
                // handler running at the same time on the machine. If this counter goes above
                // the permissable limit of allowed simultaneous executions, then those
                // executions are not started. So this action
                // handler can never complete as long as the RP service is running on-prem
                return false;
            }
        }

        /// <summary>
        /// Gets the time interval between successive runs of the task.
        /// Note that a period of time might be needed after the task is run,
        /// which is defined by MinWaitTimeAfterPeriodicRun
        /// </summary>
        protected sealed override TimeSpan TimeIntervalBetweenRuns
        {
            get
            {
                return ServiceTunables.Instance
                    .MinWaitTimeBetweenPeriodicReportingOfVmHealth;
            }
        }

        /// <summary>
        /// Gets the tunables for the action handler.
        /// </summary>
        private IReportVmHealthActionHandlerTunables ReportVmHealthActionTunables
        {
            get;
        }

        /// <summary>
        /// Gets the rcm action given to this object by core replication pair task (RPTask)
        /// </summary>
        private RcmActionSignature RcmActionSignature
        {
            get;
        }

        /// <summary>
        /// Gets or sets the refreshed agent settings
        /// </summary>
        private ReprotectAgentSettings RefreshedAgentSettings { get; set; }

        /// <summary>
        /// Snapshot of the settings used for one whole invocation, so a concurrent refresh cannot
        /// change values partway through a run.
        /// </summary>
        private ReprotectAgentSettings AgentSettingsInUse
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the session tracking details containing the change tracking id to track settings changes.
        /// </summary>
        private string SessionTrackingDetails
        {
            get;
            set;
        }

        /// <summary>
        /// Rebuilt on every invocation; only disks that have replication pair properties appear
        /// here.
        /// </summary>
        private Dictionary<string, string> ProtectedDiskIdsToAppliedLogsStatusFilePath
        {
            get;
            set;
        }

        /// <summary>
        /// Disks with a ReprotectDrainLogs action; RPO issues are raised only for these.
        /// </summary>
        private List<string> ProtectedDiskIdsWithDrainActionEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Keyed by disk id; a disk in the status-file map but absent here throws in the per-disk
        /// loop and is skipped.
        /// </summary>
        private Dictionary<string, string> ReplicationPairMessageContexts
        {
            get;
            set;
        }

        private string ReplicationStateRootFolderPath
        {
            get;
        }

        /// <summary>
        /// Refreshes the rcm action and settings
        /// </summary>
        /// <param name="settings">The settings</param>
        /// <remarks>
        /// The settings are not immediately refreshed here because there are some places where considerable
        /// processing is being done. It would not be ideal to do extensive processing here and wait for the
        /// settings to take effect. We would rather present a consistent state of config parameters for the
        /// copier process to process, and move on. Hence the copier will pick up these refreshed settings on
        /// next invocation.
        /// </remarks>
        public void RefreshSettings(ReprotectAgentSettings settings)
        {
            // Only stores the settings; they take effect at the start of the next
            // PerformWorkOneInvocation.
            lock (agentSettingsLockObject)
            {
                RefreshedAgentSettings = settings;
            }
        }

        public string GetSettingsChangeTrackingIdInUse()
        {
            string settingsChangeTrackingId = string.Empty;
            // Empty or whitespace tracking details give an empty id; otherwise the source machine
            // must have an entry, or the indexer throws.
            if (!string.IsNullOrWhiteSpace(this.SessionTrackingDetails))
            {
                var sessionTrackingDetailsInUse = this.SessionTrackingDetails.JsonDeserialize<SessionTrackingDetails>();
                settingsChangeTrackingId = sessionTrackingDetailsInUse.SessionDetails[this.RcmActionSignature.SourceMachineId].ChangeTrackingId;
            }

            return settingsChangeTrackingId;
        }

        /// <summary>
        /// Perform the work which this component is supposed to do.
        /// Periodic tasks should only ever break this down into some smaller work units and
        /// should not do all work themselves. This is because there is a limit on the
        /// maximum time the core task thread will wait for this method to return, after
        /// which the core task having this periodic task as one of its constituent
        /// periodic tasks raises an exception
        /// </summary>
        protected sealed override void PerformWorkOneInvocation()
        {
            try
            {
                // Picks up any settings refreshed since the last run before anything is read; a
                // failure here is logged like a failed send.
                InitializeActionHandlerPayload();

                // A fresh request id per run keeps the traces of each periodic report apart.
                this.clientRequestId = Guid.NewGuid().ToString();
                SetLogContext();

                var diskHealthDetails = new List<ReprotectAgentDiskHealthMsg>();
                foreach (var diskId in ProtectedDiskIdsToAppliedLogsStatusFilePath.Keys)
                {
                    var appliedLogsStatusFilePath = ProtectedDiskIdsToAppliedLogsStatusFilePath[diskId];
                    // A missing status file means the disk has no applied logs yet; the disk is
                    // left out of the message rather than reported as unhealthy.
                    if (!File.Exists(appliedLogsStatusFilePath))
                    {
                        continue;
                    }

                    // A failure on one disk is logged and skipped so the other disks are still
                    // reported.
                    try
                    {
                        var replicationAppliedLogsStatus = File.ReadAllText(appliedLogsStatusFilePath).JsonDeserialize<ReplicationAppliedLogsStatus>();
                        var appliedBookmarkDetails = new ReprotectAgentAppliedBookmarkDetails()
                        {
                            LatestCrashConsistentBookmarkId = replicationAppliedLogsStatus.CrashConsistentBookmarkDetails?.Id,
                            LatestCrashConsistentBookmarkTimeUtc = GetBookmarkTimeInUtc(replicationAppliedLogsStatus.CrashConsistentBookmarkDetails),
                            LatestAppConsistentBookmarkId = replicationAppliedLogsStatus.AppConsistentBookmarkDetails?.Id,
                            LatestAppConsistentBookmarkTimeUtc = GetBookmarkTimeInUtc(replicationAppliedLogsStatus.AppConsistentBookmarkDetails)
                        };

                        var healthIssues = GetReplicationPairHealthIssues(diskId, replicationAppliedLogsStatus);

                        diskHealthDetails.Add(new ReprotectAgentDiskHealthMsg()
                        {
                            LatestAppliedBookmarkDetails = appliedBookmarkDetails,
                            FinalReplicationDetails = replicationAppliedLogsStatus.FinalReplicationCycleDetails,
                            ReplicationPairContext = ReplicationPairMessageContexts[diskId],
                            HealthIssues = healthIssues
                        });
                    }
                    catch (Exception)
                    {
                        string message = "Possible code bug hit. Unable to read the bookmark details for disk '"
                            + diskId + "' and machine '" + this.RcmActionSignature.SourceMachineId + "'.";
                        CallInfo callInfo = CallInfo.Site();
                        LoggerInstance.LogError(callInfo, message);
                        AgentMetrics.LogUnexpectedCodePathHit(
                            callInfo.MethodName,
                            new AgentMetrics.UnexpectedCodePathHitAnnotationType(
                                callInfo.FilePath,
                                callInfo.LineNumber.ToString(),
                                message));
                    }
                }

                // Sent even when the disk list is empty, so the service still gets a report for
                // the machine.
                var reprotectAgentVmHealthMsg = new ReprotectAgentVmHealthMsg()
                {
                    DiskHealthDetails = diskHealthDetails
                };

                LoggerInstance.LogInfo(CallInfo.Site(), "Sending Vm health message for machine '" + this.RcmActionSignature.SourceMachineId + "'");
                var healthMessageInput = this.healthMessageSender
                    .ConstructHealthMessage(
                        reprotectAgentVmHealthMsg,
                        this.RcmActionSignature.SourceMachineId,
                        this.AgentSettingsInUse.TryGetMsgContextForAssociatedSourceMachine(this.RcmActionSignature.SourceMachineId, out string msgContext) ? msgContext : null);
                this.healthMessageSender.Send(healthMessageInput);
                LoggerInstance.LogInfo(CallInfo.Site(), "Vm health message for machine '" + this.RcmActionSignature.SourceMachineId + "' successfully sent.");
            }
            catch (Exception e)
            {
                LoggerInstance.LogError(CallInfo.Site(), "Failed to send Vm health message for machine '" + this.RcmActionSignature.SourceMachineId + "'.");
                LoggerInstance.LogException(CallInfo.Site(), e);
            }
        }

        /// <summary>
        /// Set the log context for this object
        /// </summary>
        protected sealed override void MergeLogContext()
        {
            RcmReprotectAgent.LoggerInterface.Logger.Instance.MergeLogContext(
                new LogContext()
                {
                    AgentMachineId = this.RcmActionSignature.SourceMachineId
                });
        }

        /// <summary>
        /// Check whether the task is ready to run or not
        /// </summary>
        /// <returns>Returns true if the task is ready to run, false otherwise.</returns>
        protected sealed override bool IsReadyToRun()
        {
            return true;
        }

        /// <summary>
        /// Sends a signal to the periodic task to stop as soon as possible
        /// </summary>
        /// <remarks>
        /// This method can be a no-op. For instance some periodic tasks
        /// will check this before performing each unit of task, and return
        /// if it is requested to stop rather than finish the current run.
        /// Some other tasks cannot respond so quickly and will still
        /// continue doing work until its complete. In any case, if the core
        /// is trying to stop this task because it wants to stop completely,
        /// eventually the core will declare this task to have stopped and will
        /// destruct this task.
        /// </remarks>
        protected override void SendStopRequestInternal()
        {
        }

        /// <summary>
        /// Does any cleanup before completing the periodic task
        /// </summary>
        protected override void CleanupOnTaskCompletion()
        {
        }

        private void InitializeActionHandlerPayload()
        {
            lock (agentSettingsLockObject)
            {
                // Copies the latest settings under the lock; all reads below use this snapshot and
                // not the refreshed slot.
                AgentSettingsInUse = RefreshedAgentSettings;
            }

            healthMessageSender = HealthMessageSenderFactory<ServiceConfigurationSettings, LogContext, ReprotectAgentSettings>.GetHealthMessageSender(
                ServiceProperties.Instance, 
                Configurator.Instance, 
                RcmReprotectAgent.LoggerInterface.Logger.Instance, 
                AgentSettingsInUse, 
                Configurator.Instance.GetApplianceId());

            SessionTrackingDetails = AgentSettingsInUse.SettingsSyncTrackingId;

            // We are only interested in the contexts for valid protected disks belonging to source machine
            var replicationSettings = this.AgentSettingsInUse.ReplicationSettings[this.RcmActionSignature.SourceMachineId];

            ProtectedDiskIdsWithDrainActionEnabled = replicationSettings.RcmReplicationPairActions
                .Where(action => action.ActionType == "ReprotectDrainLogs")                
                .Select(item => item.DiskId)
                .ToList();

            ReplicationPairMessageContexts = replicationSettings.ReplicationPairMessageContexts;
            var appliedLogsStatusFilePathList = new Dictionary<string, string>();
            foreach (var diskId in replicationSettings.ProtectedDiskIds)
            {
                // A protected disk without pair properties has no state subfolder, so it gets no
                // status path and is reported as an unexpected code path.
                if (replicationSettings.ReplicationPairsProperties.ContainsKey(diskId))
                {
                    var replicationProperty = replicationSettings.ReplicationPairsProperties[diskId];

                    appliedLogsStatusFilePathList.Add(
                    diskId,
                    ReplicationStatePathUtils.GetAppliedInfoFilePath(
                        this.RcmActionSignature.SourceMachineId,
                        diskId,
                        ReplicationStateRootFolderPath,
                        replicationProperty.ReplicationStateSubFolderPath));
                }
                else
                {
                    CallInfo info = CallInfo.Site();
                    AgentMetrics.LogUnexpectedCodePathHit(
                            info.MethodName,
                            new AgentMetrics.UnexpectedCodePathHitAnnotationType(
                                info.FilePath,
                                info.LineNumber.ToString(),
                                "The disk " + diskId + " associated with machine " + this.RcmActionSignature.SourceMachineId + " is protected " +
                                "but the Replication properties are not present for the disk."));
                }
            }

            // Swapped in as a whole, so a disk dropped from the settings stops being reported.
            ProtectedDiskIdsToAppliedLogsStatusFilePath = appliedLogsStatusFilePathList;
        }

        /// <summary>
        /// Returns null when there are no bookmark details, so the message field stays empty
        /// instead of holding a made-up time.
        /// </summary>
        private DateTime? GetBookmarkTimeInUtc(BookmarkDetails bookmarkDetails)
        {
            DateTime? bookmarkTimeInUtc = null;
            if(bookmarkDetails != null)
            {
                // The value counts 100 ns ticks since 1601-01-01 UTC, the Windows file time
                // format; for example 0 maps to 1601-01-01 00:00 UTC.
                bookmarkTimeInUtc = DateTime.FromFileTimeUtc((long)bookmarkDetails.TimeInHundNanoSecondsFromJan1601);
            }
            return bookmarkTimeInUtc;
        }

        private List<HealthIssue> GetReplicationPairHealthIssues(
            string diskId,
            ReplicationAppliedLogsStatus appliedLogsStatus)
        {
            List<HealthIssue> healthIssues = new List<HealthIssue>();

            if (IsRpoHealthIssueApplicable(diskId, appliedLogsStatus))
            {
                // RPO is the current UTC time minus the last applied change, both in file time; a
                // change applied 20 minutes ago gives an RPO of 20 minutes.
                var rpo = DateTime.UtcNow.Subtract(
                        DateTime.FromFileTimeUtc((long)appliedLogsStatus.LastAppliedChangeTimeStamp));

                // The critical check comes first, so a lag past both thresholds raises only the
                // critical issue.
                if (rpo > ReportVmHealthActionTunables.RpoCriticalThreshold)
                {
                    healthIssues.Add(new HealthIssue(
                        "RpoThresholdViolatedCritical",
                        "Error",
                        "ReprotectAgent",
                        DateTime.UtcNow,
                        new Dictionary<string, string>(),
                        "ReprotectAgent"));
                }
                else if (rpo > ReportVmHealthActionTunables.RpoWarningThreshold)
                {
                    healthIssues.Add(new HealthIssue(
                        "RpoThresholdViolatedWarning",
                        "Warning",
                        "ReprotectAgent",
                        DateTime.UtcNow,
                        new Dictionary<string, string>(),
                        "ReprotectAgent"));
                }
            }

            return healthIssues;
        }

        /// <summary>
        /// All checks run even after one fails, so each reason for skipping is logged.
        /// </summary>
        private bool IsRpoHealthIssueApplicable(string diskId, ReplicationAppliedLogsStatus appliedLogsStatus)
        {
            bool isRpoHealthIssueApplicable = true;

            if (!ProtectedDiskIdsWithDrainActionEnabled.Contains(diskId))
            {
                LoggerInstance.LogInfo(CallInfo.Site(), "Skipping RPO calculation for disk " + diskId +
                    " as the ReprotectDrainLogs action is not enabled.");
                isRpoHealthIssueApplicable = false;
            }

            if (appliedLogsStatus.FinalReplicationCycleDetails != null)
            {
                string status = appliedLogsStatus.FinalReplicationCycleDetails.Status;
                // After the final cycle has succeeded or failed, no further changes are expected,
                // so growing lag is not a health issue.
                if (status == "Succeeded" || status == "Failed")
                {
                    LoggerInstance.LogInfo(CallInfo.Site(), "Skipping RPO calculation for disk " + diskId +
                        " as the final replication cycle status is " + status);
                    isRpoHealthIssueApplicable = false;
                }
            }

            // Zero means nothing has been applied yet; taken as a file time it would give an RPO
            // of centuries and a false critical alert.
            if (appliedLogsStatus.LastAppliedChangeTimeStamp == 0)
            {
                var message = "Skipping RPO calculation for disk " + diskId + " as the LastAppliedChangeTimeStamp is not yet updated.";
                CallInfo info = CallInfo.Site();

                LoggerInstance.LogError(info, message);
                AgentMetrics.LogUnexpectedCodePathHit(
                    info.MethodName, new AgentMetrics.UnexpectedCodePathHitAnnotationType(info.FilePath, info.LineNumber.ToString(), message));
                isRpoHealthIssueApplicable = false;
            }

            return isRpoHealthIssueApplicable;
        }
    }
}
