/*
 * Runs a periodic drain task for one source machine disk. Each invocation copies the latest
 * settings, renews the container SAS when it is close to expiry, and checks the exclusion list,
 * restricted mode and resync state. It then enumerates differential files from the blob container
 * and sends them through a TPL Dataflow pipeline of download, parse, apply and delete blocks,
 * waiting for all four blocks to finish. RefreshSettings writes settings into the new* fields
 * under a lock, and InitializeActionHandlerPayload copies them into current* fields at the start
 * of each run. A ManualResetEvent, handed to every pipeline worker, is set when bookmark-related
 * settings change during a run. Resync exceptions are recorded through the replication state
 * manager, and the flags a run sets choose the delay before the next run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using ClientLibHelpers;
using LoggerInterface;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using RcmAgentCommonLib.ErrorHandling;
using RcmAgentCommonLib.LoggerInterface;
using RcmAgentCommonLib.Service;
using RcmAgentCommonLib.Storage;
using RcmAgentCommonLib.Storage.Contract;
using RcmAgentCommonLib.Utilities;
using RcmClientLib;
using RcmContract;
using RcmReprotectAgent.ChangeLogApplier.Applier.Contract;
using RcmReprotectAgent.ChangeLogApplier.Applier.Impl;
using RcmReprotectAgent.ChangeLogApplier.Deleter.Contract;
using RcmReprotectAgent.ChangeLogApplier.Deleter.Impl;
using RcmReprotectAgent.ChangeLogApplier.Downloader.Contract;
using RcmReprotectAgent.ChangeLogApplier.Downloader.Impl;
using RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract;
using RcmReprotectAgent.ChangeLogApplier.Enumerator.Impl;
using RcmReprotectAgent.ChangeLogApplier.Parser.Contract;
using RcmReprotectAgent.ChangeLogApplier.Parser.Impl;
using RcmReprotectAgent.Config;
using RcmReprotectAgent.ErrorHandling;
using RcmReprotectAgent.LoggerInterface;
using RcmReprotectAgent.Utilities;

namespace RcmReprotectAgent.Service
{
    using Constants = RcmAgentCommonLib.Utilities.Constants;

    /// <summary>
    /// Class handles RCM drain log action.
    /// </summary>
    public sealed class DrainActionHandler : RcmAgentPeriodicTaskBase<LogContext>, IRcmActionExecution<ReprotectAgentSettings>, IContainerSharedAccessProvider
    {
        #region Private members

        /// <summary>
        /// Guards the new* settings fields and their copy into the current* snapshot.
        /// RefreshSettings writes under it, and the SAS expiry checks, GetSharedAccessUri and
        /// InitializeActionHandlerPayload read under it, so no reader sees a half-updated set of
        /// settings.
        /// </summary>
        private readonly object agentSettingsLockObject = new object();

        /// <summary>
        /// Signature of the action to be handled.
        /// </summary>
        private RcmActionSignature rcmActionSignature;

        /// <summary>
        /// Provides synchronous notification of changes in action settings.
        /// </summary>
        private readonly ManualResetEvent settingsChangedEvent = new ManualResetEvent(false);

        /// <summary>
        /// Serialized representation of session tracking details.
        /// </summary>
        private string newSessionTrackingDetails;

        /// <summary>
        /// RCM settings for drain log action.
        /// </summary>
        private ReprotectAgentDrainLogSettings newDrainLogsSettings;

        /// <summary>
        /// RCM settings for current replication pair.
        /// </summary>
        private ReplicationProperties replicationProperties;

        /// <summary>
        /// Serialized representation of replication context corresponding to current replication pair.
        /// </summary>
        private string newSerializedReplicationContext;

        /// <summary>
        /// Serialized representation of current session tracking details.
        /// </summary>
        private string currentSessionTrackingDetails;

        /// <summary>
        /// Snapshot of settings (captured at the start of current instance of drain orchestration) for drain logs action.
        /// </summary>
        private ReprotectAgentDrainLogSettings currentDrainLogsSettings;

        /// <summary>
        /// Snapshot of serialized replication context (captured at the start of current instance of drain orchestration).
        /// </summary>
        private string currentSerializedReplicationContext;

        /// <summary>
        /// Set once a renewal call to RCM succeeds while the SAS is inside its renewal window, and
        /// cleared when the SAS is outside that window again. It stops RenewSasIfRequired from
        /// calling RCM on every invocation while refreshed settings are awaited, and it feeds
        /// IsSettingsRefreshRequested.
        /// </summary>
        private bool isSasRenewalRequested;

        /// <summary>
        /// Flag to check whether differential files were present during previous invocation.
        /// </summary>
        private bool areFilesAvailableToProcess;

        /// <summary>
        /// Folder path which corresponds to persistent state for replication.
        /// </summary>
        private string replicationStateDirectoryPath;

        /// <summary>
        /// Client request id for various runs of drain handler.
        /// </summary>
        private string clientRequestId = Guid.NewGuid().ToString();

        #endregion Private members

        #region Public members

        /// <summary>
        /// Initializes a new instance of the <see cref="DrainActionHandler"/> class.
        /// </summary>
        /// <param name="rcmAction">Signature of rcm action.</param>
        /// <param name="agentSettings">Rcm settings.</param>
        public DrainActionHandler(RcmActionSignature rcmAction, ReprotectAgentSettings agentSettings)
            : base(ServiceTunables.Instance, new RcmAgentTaskLogContext(), Logger.Instance)
        {
            // The order matters here. RefreshSettings fills the new* fields and
            // replicationProperties, InitializeActionHandlerPayload snapshots them, and the state
            // folder path below reads replicationProperties. Moving the folder lookup earlier
            // would dereference a null field.
            this.rcmActionSignature = rcmAction;
            this.DrainActionTunables = ServiceTunables.Instance;
            this.ReplicationStateRootFolderPath = Configurator.Instance.GetReplicationStateRootFolderPath();
            // currentDrainLogsSettings is still null at this point, so
            // SettingsChangedForThisReplication returns false and the settings-changed event stays
            // reset for the first run.
            this.RefreshSettings(agentSettings);
            this.InitializeActionHandlerPayload();
            // Starting as true makes the first computed interval one second unless a blocking flag
            // is already set.
            this.areFilesAvailableToProcess = true;
            this.IsResyncRequired = false;
            this.IsUserActionRequiredForReplication = false;
            this.IsResyncRequiredSetOnRcm = false;
            this.IsApplyToBeStoppedInRestrictedMode = false;
            this.IsDrainActionStoppedForMachine = false;

            // The state folder is keyed by source machine, disk and the pair's subfolder, and
            // ReplicationStateManager is later built over this folder in every invocation.
            this.replicationStateDirectoryPath = ServiceProperties.Instance.CreateAndGetReplicationStateFolderPath(
                rcmAction.SourceMachineId,
                rcmAction.DiskId,
                this.ReplicationStateRootFolderPath,
                this.replicationProperties.ReplicationStateSubFolderPath);

            if (!Directory.Exists(this.replicationStateDirectoryPath))
            {
                CommonUtils.CreateDirectory(this.replicationStateDirectoryPath);
            }
        }

        /// <summary>
        /// Gets a value indicating whether settings should be refreshed on RCM.
        /// </summary>
        public bool IsSettingsRefreshRequested => this.IsSasRenewalRequired && this.isSasRenewalRequested;

        /// <inheritdoc />
        public override sealed string TaskType => this.rcmActionSignature.ActionName;

        /// <inheritdoc />
        public override string Identifier => this.rcmActionSignature.ToString();

        /// <inheritdoc />
        protected override string ClientRequestId { get { return this.clientRequestId; } }

        /// <inheritdoc />
        protected override sealed string ActivityId => "B933BED5-555F-4082-9E91-D573BBB05F16";

        /// <inheritdoc />
        protected override sealed string ServiceActivityId => this.ActivityId;

        /// <inheritdoc />
        protected override sealed bool IsWorkCompletedInternal => false;

        /// <inheritdoc />
        protected override sealed TimeSpan TimeIntervalBetweenRuns
        {
            get
            {
                // The checks run in priority order and the first match wins. For example, with a
                // resync pending and the SAS also expired, the result is 15 minutes, not
                // DrainLogsInterval. With no flag set and files found in the last run, the next
                // run starts after one second.
                if (this.IsUserActionRequiredForReplication == true || this.IsResyncRequired == true)
                {
                    return TimeSpan.FromMinutes(15);
                }

                if (this.IsSasExpired == true)
                {
                    return ServiceTunables.Instance.DrainLogsInterval;
                }

                if (this.IsApplyToBeStoppedInRestrictedMode == true)
                {
                    return ServiceTunables.Instance.DrainLogsInterval;
                }

                if (this.IsDrainActionStoppedForMachine == true)
                {
                    return ServiceTunables.Instance.DrainLogsInterval;
                }

                // Enumeration is capped at MaxDiferentialFilesToEnumerate per run, so after a run
                // that found files the handler polls again almost at once to drain any backlog. A
                // run that found nothing falls through to the regular interval.
                if (this.areFilesAvailableToProcess)
                {
                    return TimeSpan.FromSeconds(1);
                }

                return ServiceTunables.Instance.DrainLogsInterval;
            }
        }

        #endregion Public members

        #region Private/internal properties

        /// <summary>
        /// The settings folder path is joined by plain string concatenation, so it is expected to
        /// end with a directory separator.
        /// </summary>
        private string MachineIdsExclusionFilePath => $"{ServiceProperties.Instance.AgentSettingsFolderPath}MachineIdsExclusionList.json";

        private IDrainActionHandlerTunables DrainActionTunables { get; }

        private string ReplicationStateRootFolderPath { get; }

        /// <summary>
        /// The expiration value is read as ticks and compared with UtcNow. For example, with expiry
        /// at 12:00 and a two-hour SasRenewalWindow, this returns true from just after 10:00
        /// onward, including after expiry.
        /// </summary>
        private bool IsSasRenewalRequired
        {
            get
            {
                lock (this.agentSettingsLockObject)
                {
                    if (DateTime.UtcNow >
                        new DateTime(this.newDrainLogsSettings.TransportSettings.SasUriExpirationTime)
                            .Subtract(ServiceTunables.Instance.SasRenewalWindow))
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Unlike IsSasRenewalRequired, there is no window here: this is true only once UtcNow has
        /// passed the expiration tick value.
        /// </summary>
        private bool IsSasExpired
        {
            get
            {
                lock (this.agentSettingsLockObject)
                {
                    if (DateTime.UtcNow > new DateTime(this.newDrainLogsSettings.TransportSettings.SasUriExpirationTime))
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Set by CheckAndSetResyncRequiredStatus or by the resync exception handlers. While it is
        /// true, each invocation stops before enumerating and the interval is 15 minutes.
        /// </summary>
        private bool IsResyncRequired { get; set; }

        /// <summary>
        /// Only manual resync, or local state that reports a required user action, sets this. It
        /// also selects the 15-minute interval.
        /// </summary>
        private bool IsUserActionRequiredForReplication { get; set; }

        /// <summary>
        /// Reflects the exclusion-list check of the most recent invocation and is cleared as soon
        /// as the machine is no longer listed.
        /// </summary>
        private bool IsDrainActionStoppedForMachine { get; set; }

        /// <summary>
        /// Records whether RCM is known to have the resync state. CheckAndSetResyncRequiredStatus
        /// uses it to push locally persisted resync details to RCM only until one push succeeds.
        /// </summary>
        private bool IsResyncRequiredSetOnRcm { get; set; }

        /// <summary>
        /// Recomputed at the start of every invocation from the snapshot settings and the state
        /// manager. It can also be forced true for the rest of a run when a resync blocks the final
        /// replication cycle.
        /// </summary>
        private bool IsApplyToBeStoppedInRestrictedMode { get; set; }

        #endregion Private/internal properties

        /// <inheritdoc />
        public void RefreshSettings(ReprotectAgentSettings settings)
        {
            // Throws from Single when the machine's pair actions do not hold exactly one
            // ReprotectDrainLogs action for this disk. The running pipeline keeps the snapshot it
            // took, so these values take effect at the next InitializeActionHandlerPayload, apart
            // from the event signal and the SAS URI.
            lock (this.agentSettingsLockObject)
            {
                var replicationSettings = settings.ReplicationSettings[this.rcmActionSignature.SourceMachineId];
                var drainLogsSettings = replicationSettings.RcmReplicationPairActions
                    .Single(action => action.DiskId == this.rcmActionSignature.DiskId && action.ActionType == "ReprotectDrainLogs");
                this.newSerializedReplicationContext = replicationSettings.ReplicationPairMessageContexts[this.rcmActionSignature.DiskId];
                this.newDrainLogsSettings = RcmDataContractUtils.JsonDeserialize<ReprotectAgentDrainLogSettings>(drainLogsSettings.InputPayload, true);
                this.newSessionTrackingDetails = settings.SettingsSyncTrackingId;
                this.replicationProperties = replicationSettings.ReplicationPairsProperties[this.rcmActionSignature.DiskId];

                // The comparison is against the snapshot in use, not the previous new* values. The
                // event therefore stays set while the pending settings differ from the running
                // snapshot, until InitializeActionHandlerPayload resets it.
                if (this.SettingsChangedForThisReplication())
                {
                    this.settingsChangedEvent.Set();
                }
            }
        }

        /// <inheritdoc />
        public string GetSettingsChangeTrackingIdInUse()
        {
            // Reports the tracking id of the snapshot in use, not of the latest received settings.
            // It returns an empty string when the snapshot has no tracking details.
            var changeTrackingIdInUse = string.Empty;

            if (!string.IsNullOrWhiteSpace(this.currentSessionTrackingDetails))
            {
                var sessionTrackingDetails =
                    RcmDataContractUtils.JsonDeserialize<SessionTrackingDetails>(this.currentSessionTrackingDetails, true);
                changeTrackingIdInUse =
                    sessionTrackingDetails.SessionDetails[this.rcmActionSignature.SourceMachineId].ChangeTrackingId;
            }

            return changeTrackingIdInUse;
        }

        /// <inheritdoc />
        public Uri GetSharedAccessUri(string storageAccountArmId, string containerName)
        {
            // The storage account and container arguments are not used. The URI always comes from
            // the latest received settings rather than the run's snapshot, so a SAS refreshed
            // mid-run is picked up by storage adapters, which get this handler as their provider.
            this.RenewSasIfRequired();
            if (this.IsSasExpired)
            {
                // Renewal only asks RCM for new settings, so an expired SAS cannot be fixed within
                // this call and the caller gets a container-access-expired exception instead.
                throw RcmReprotectAgentException.SharedAccessToContainerExpired();
            }

            lock (this.agentSettingsLockObject)
            {
                return new Uri(this.newDrainLogsSettings.TransportSettings.BlobContainerSasUri);
            }
        }

        /// <inheritdoc />
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = Constants.ClassNecessarilyCoupled)]
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = Constants.AboveAverageComplexityAllowed)]
        protected sealed override void PerformWorkOneInvocation()
        {
            // A fresh client request id per invocation keeps each run separate in request tracing,
            // and the log context is set before any other work so that all later log lines carry
            // it.
            this.clientRequestId = Guid.NewGuid().ToString();
            this.SetLogContext();
            // Everything after this line reads the current* snapshot. Settings arriving later
            // reach this run only through the settings-changed event and through
            // GetSharedAccessUri.
            this.InitializeActionHandlerPayload();
            // Renewal is attempted before the expiry check, so a SAS still inside its window gets
            // a renewal request. An already expired SAS aborts the run, and
            // TimeIntervalBetweenRuns then waits DrainLogsInterval. Errors for an unknown machine
            // or disk id thrown by the renewal leave this method, since they occur outside the try
            // block.
            this.RenewSasIfRequired();
            if (this.IsSasExpired)
            {
                LoggerInstance.LogWarning("SAS URI has expired." +
                                          "Aborting current invocation of drain action.");
                return;
            }

            // The exclusion list is optional. A missing file, or an empty MachineIdsToExclude
            // list, lets the drain continue.
            if (File.Exists(this.MachineIdsExclusionFilePath))
            {
                var fileContent = File.ReadAllText(this.MachineIdsExclusionFilePath);

                var exclusionListobject = RcmDataContractUtils.JsonDeserialize<ExclusionList>(fileContent, true);

                var exclusionList = exclusionListobject.MachineIdsToExclude;

                if (exclusionList.Any())
                {
                    if (exclusionList.Contains(this.rcmActionSignature.SourceMachineId))
                    {
                        // Setting the flag before returning makes the next run wait
                        // DrainLogsInterval. The flag is cleared below on any run where the
                        // machine is not excluded.
                        this.IsDrainActionStoppedForMachine = true;
                        LoggerInstance.LogWarning("Drain action invoked for machine: '" +
                            this.rcmActionSignature.SourceMachineId +
                            "' that is specified in the exclusion list. Aborting current invocation of drain action.");
                        return;
                    }
                }
            }

            this.IsDrainActionStoppedForMachine = false;

            // A new state manager per invocation reads the persisted state for this disk using the
            // snapshot settings, so it reflects whatever earlier runs wrote to the replication
            // state folder.
            var replicationStateManager = new ReplicationStateManager(
                this.rcmActionSignature.SourceMachineId,
                this.rcmActionSignature.DiskId,
                this.replicationStateDirectoryPath,
                this.currentDrainLogsSettings,
                replicationProperties,
                this.ReplicationStateRootFolderPath);

            // Both conditions must hold: the settings must request restricted mode up to a
            // bookmark, and the local state must say that applying should stop.
            this.IsApplyToBeStoppedInRestrictedMode = this.currentDrainLogsSettings.RestrictedUntilSpecifiedBookmark && replicationStateManager.IsApplyToBeStoppedInRestrictedMode;

            if (this.IsApplyToBeStoppedInRestrictedMode)
            {
                LoggerInstance.LogWarning(
                    "Flag to stop applying files in restricted mode has been set, Aborting current invocation of drain action.");

                return;
            }

            // The resync state is settled before any file is touched, so a pending resync stops
            // the run before enumeration or deletion.
            this.CheckAndSetResyncRequiredStatus(replicationStateManager);

            if (this.IsResyncRequired)
            {
                // In restricted mode the run was meant to reach the final replication bookmark. A
                // resync makes that impossible, so the final cycle is recorded as failed with
                // reason ResyncRequired, and the restricted-mode stop flag is raised for the
                // remainder of this run.
                if (this.currentDrainLogsSettings.RestrictedUntilSpecifiedBookmark)
                {
                    var finalReplicationApplyDetails = new AzureToOnPremFinalReplicationApplyDetails()
                    {
                        BookmarkId = this.currentDrainLogsSettings.FinalReplicationBookmarkId,
                        Status = "Failed",
                        FailureReason = "ResyncRequired",
                    };

                    Logger.Instance.LogError("Resync is required, cannot complete final replication cycle.");
                    RcmReprotectAgentMetrics.LogOperationFailed(
                        "FinalReplicationCycle",
                        string.Empty,
                        finalReplicationApplyDetails.FailureReason,
                        0,
                        new RcmReprotectAgentMetrics.OperationFailedAnnotationType(string.Empty));

                    replicationStateManager.UpdateFinalReplicationCycleFailed(finalReplicationApplyDetails);

                    this.IsApplyToBeStoppedInRestrictedMode = true;
                }

                LoggerInstance.LogWarning("Received resync request...Aborting current invocation of drain action.");

                return;
            }

            // These locals are declared outside the try block so that the catch clauses and the
            // timing can reach them. The drain timestamp is taken again after enumeration, so the
            // logged drain duration excludes stale-file deletion and listing.
            string linkedDiskId = null;
            List<IDifferentialFile> differentialFiles = null;
            MonotonicTime drainNowMonotonicTime = MonotonicTime.Now;

            try
            {
                var folderForStoringFilesToDelete = Configurator.Instance.GetFolderForStoringFilesToDelete(
                    this.rcmActionSignature.SourceMachineId,
                    this.rcmActionSignature.DiskId,
                    this.currentDrainLogsSettings.TransportSettings.ContainerName);

                // The folder for files to delete is created before the stale-file pass, which
                // returns early when the folder does not exist.
                if (!Directory.Exists(folderForStoringFilesToDelete))
                {
                    CommonUtils.CreateDirectory(folderForStoringFilesToDelete);
                }

                // Leftover deletions from earlier runs are finished before new files are listed.
                // Its failures are rethrown, so only cancellation or resync exceptions are handled
                // below; other exceptions leave this method.
                this.DeleteStaleFilesForCurrentSession();

                differentialFiles = this.EnumerateDifferentialFiles();
                // This result drives TimeIntervalBetweenRuns: no files means the regular interval,
                // any files means a one-second follow-up run.
                this.areFilesAvailableToProcess = differentialFiles.Any();
                if (!this.areFilesAvailableToProcess)
                {
                    RcmReprotectAgentMetrics.LogNoFilesToApply();
                    return;
                }

                drainNowMonotonicTime = MonotonicTime.Now;

                // Exceptions from the ordering check reach the catch clauses below, so a resync
                // exception raised here is turned into resync state before any file is downloaded.
                this.ValidateDifferentialFilesAreInOrder(
                    replicationStateManager,
                    differentialFiles);
                this.CancellationToken.ThrowIfCancellationRequested();

                // The target disk id from the snapshot is passed as the target device to the apply
                // and delete workers.
                linkedDiskId = this.currentDrainLogsSettings.TargetDiskId;
                this.CancellationToken.ThrowIfCancellationRequested();

                // Workers receive internalTokenSource so they can cancel the whole pipeline
                // themselves. The linked source also fires on task cancellation, and every block
                // uses its token, so either side stops all four blocks.
                var internalTokenSource = new CancellationTokenSource();
                var taskCancellationToken = this.CancellationToken;
                using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(internalTokenSource.Token, taskCancellationToken))
                {
                    var downloadFilesBlock = this.CreateDownloadBlock(internalTokenSource, linkedCts);
                    var parserBlock = this.CreateParserBlock(internalTokenSource, linkedCts);
                    var applyBlock = this.CreateApplyBlock(
                        this.rcmActionSignature.SourceMachineId,
                        this.rcmActionSignature.DiskId,
                        linkedDiskId,
                        replicationStateManager,
                        internalTokenSource,
                        linkedCts);
                    var deleteBlock = this.CreateDeleteBlock(
                        this.rcmActionSignature.SourceMachineId,
                        this.rcmActionSignature.DiskId,
                        linkedDiskId,
                        replicationStateManager,
                        internalTokenSource,
                        linkedCts);
                    // The blocks are linked in download, parse, apply, delete order. Completing
                    // the download block only ends the later blocks if these links carry
                    // completion onward, and the wait below depends on that.
                    downloadFilesBlock.LinkToWithPropagation(parserBlock);
                    parserBlock.LinkToWithPropagation(applyBlock);
                    applyBlock.LinkToWithPropagation(deleteBlock);
                    // The download block has a bounded capacity, so each SendAsync task finishes
                    // only when the block has room. Waiting on it throttles enumeration output to
                    // pipeline speed.
                    this.SendDifferentialsToDownloadBlock(differentialFiles, downloadFilesBlock);
                    // If any block faults or is canceled, WaitAll throws an AggregateException
                    // holding the inner failures. Otherwise it returns once the delete block has
                    // processed the last file.
                    Task.WaitAll(downloadFilesBlock.Completion, parserBlock.Completion, applyBlock.Completion, deleteBlock.Completion);

                    // Flush large allocations after every batch
                    GC.Collect();
                    // The count is of files enumerated and sent, and it is attached to the drain
                    // success metric.
                    var drainProcessingCount = differentialFiles.Count();

                    RcmReprotectAgentMetrics.LogOperationSucceeded(
                        "Drain",
                        (long)(MonotonicTime.Now - drainNowMonotonicTime).TotalMilliseconds,
                        new RcmReprotectAgentMetrics.OperationSucceededAnnotationType(drainProcessingCount.ToString()));
                }
            }
            catch (OperationCanceledException operationCanceledException)
            {
                // Cancellation ends the run quietly. The flags keep their values, so the next
                // interval follows the last known state.
                LoggerInstance.LogException(operationCanceledException, "Received cancellation request...Aborting current invocation of drain action.");
            }
            catch (Exception ex) when (ex.IsManualResyncException(out var resyncException))
            {
                // Manual and auto resync exceptions are told apart by the filter extensions. Both
                // record resync through the state manager, which makes later runs stop at the
                // resync check.
                this.SetManualResync(resyncException, replicationStateManager);
            }
            catch (Exception ex) when (ex.IsAutoResyncException(out var resyncException))
            {
                this.SetAutoResync(resyncException, replicationStateManager);
            }
        }

        /// <inheritdoc />
        protected sealed override void MergeLogContext()
        {
            // Adds the source machine and disk ids to the shared logger context so that log lines
            // from this handler can be attributed to the pair.
            Logger.Instance.MergeLogContext(new LogContext()
            {
                AgentMachineId = this.rcmActionSignature.SourceMachineId,
                DiskId = this.rcmActionSignature.DiskId,
            });
        }

        /// <inheritdoc />
        protected sealed override bool IsReadyToRun()
        {
            // Readiness is not gated here. Every blocking condition is checked inside
            // PerformWorkOneInvocation instead.
            return true;
        }

        /// <inheritdoc />
        protected override void SendStopRequestInternal()
        {
        }

        /// <inheritdoc />
        protected override void CleanupOnTaskCompletion()
        {
        }

        /// <summary>
        /// Only the restricted-mode flag, the final bookmark id and its issue time count as a
        /// change. When no snapshot exists yet, this returns false. For example, a restricted-mode
        /// flag that goes from false to true against the running snapshot returns true, and
        /// RefreshSettings then sets the event.
        /// </summary>
        private bool SettingsChangedForThisReplication()
        {
            if (this.currentDrainLogsSettings != null)
            {
                if (this.currentDrainLogsSettings.RestrictedUntilSpecifiedBookmark != this.newDrainLogsSettings.RestrictedUntilSpecifiedBookmark)
                {
                    return true;
                }

                if (this.currentDrainLogsSettings.FinalReplicationBookmarkId != this.newDrainLogsSettings.FinalReplicationBookmarkId)
                {
                    return true;
                }

                if (this.currentDrainLogsSettings.FinalReplicationBookmarkIssueTimeUtc != this.newDrainLogsSettings.FinalReplicationBookmarkIssueTimeUtc)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Complete is called in finally so that the pipeline always drains and WaitAll can return
        /// even if sending stops early. Send errors are logged rather than thrown, so a block fault
        /// still surfaces through WaitAll.
        /// </summary>
        private void SendDifferentialsToDownloadBlock(
            List<IDifferentialFile> diffFiles,
            TransformBlock<IDifferentialFile, IDownloadedDifferentialFile> downloadFilesBlock)
        {
            try
            {
                foreach (var differentialFile in diffFiles)
                {
                    downloadFilesBlock.SendAsync(differentialFile).Wait();
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.LogException(ex);
            }
            finally
            {
                downloadFilesBlock.Complete();
            }
        }

        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = Constants.AboveAverageComplexityAllowedAfterJustification)]
        private void DeleteStaleFilesForCurrentSession()
        {
            // Each file name in the local delete folder names a blob in the log container. The
            // blob is deleted first and the local file second, so if the blob deletion throws, the
            // local file stays and a later run retries it. Any failure is logged, recorded as a
            // metric and rethrown.
            var invocationStartTime = MonotonicTime.Now;
            try
            {
                var folderForStoringFilesToDelete = Configurator.Instance.GetFolderForStoringFilesToDelete(
                    this.rcmActionSignature.SourceMachineId,
                    this.rcmActionSignature.DiskId,
                    this.currentDrainLogsSettings.TransportSettings.ContainerName);

                // Check if directory exists
                if (!Directory.Exists(folderForStoringFilesToDelete))
                {
                    return;
                }

                var filesToDelete = Directory.EnumerateFiles(folderForStoringFilesToDelete);

                // Check there are no files to delete.
                if (!filesToDelete.Any())
                {
                    return;
                }

                var filesDeleted = 0;

                // Obtaining the URI through GetSharedAccessUri may trigger a SAS renewal request,
                // and it throws if the SAS has already expired, which ends the whole stale-file
                // pass.
                var sharedBlobContainerSasUri = this.GetSharedAccessUri(
                    this.currentDrainLogsSettings.TransportSettings.StorageAccountArmId,
                    this.currentDrainLogsSettings.TransportSettings.ContainerName);
                var container = new CloudBlobContainer(sharedBlobContainerSasUri);

                // Deletions run in parallel up to MaxConcurrentDeletes. The heartbeat is updated
                // before each remote and local step, so a long pass does not look stalled.
                var options = new ParallelOptions { MaxDegreeOfParallelism = DrainActionTunables.MaxConcurrentDeletes };
                Parallel.ForEach(filesToDelete, options, filepath =>
                {
                    this.UpdateTaskHeartbeat();
                    var filename = Path.GetFileName(filepath);
                    this.DeleteBlob(container, filename);
                    this.UpdateTaskHeartbeat();
                    this.DeleteLocalFile(filepath);
                    filesDeleted += 1; /* Not using Interlocked Increment for performance */
                });

                // The file count and elapsed milliseconds are serialized to JSON as the annotation
                // of the success metric.
                var deleteStats = new DeleteStaleFileStats()
                {
                    FileCount = filesDeleted,
                    TimeToDeleteStaleFilesInMilliseconds = (MonotonicTime.Now - invocationStartTime).TotalMilliseconds
                };

                RcmReprotectAgentMetrics.LogOperationSucceeded(
                    "DeleteStaleFiles",
                    (long)(MonotonicTime.Now - invocationStartTime).TotalMilliseconds,
                    new RcmReprotectAgentMetrics.OperationSucceededAnnotationType(RcmDataContractUtils.JsonSerialize(deleteStats)));
            }
            catch (Exception ex)
            {
                LoggerInstance.LogException(ex, "Deletion of stale files failed.");
                // The exception is mapped to an agent error only to obtain an error code for the
                // failure metric, and the original exception is then rethrown unchanged.
                var rcmAgentError = ex.ToRcmAgentError(this.LoggerInstance.GetAcceptLanguage());

                RcmReprotectAgentMetrics.LogOperationFailed(
                    "DeleteStaleFiles",
                    ex.GetType().Name,
                    rcmAgentError.ErrorCode,
                    (long)(MonotonicTime.Now - invocationStartTime).TotalMilliseconds,
                    new RcmReprotectAgentMetrics.OperationFailedAnnotationType(string.Empty));
                throw;
            }
        }

        /// <summary>
        /// DeleteIfExists treats a blob that is already gone as success, so a stale entry whose
        /// blob was removed earlier still lets its local file be deleted. Snapshots are removed
        /// with the blob, each call may run up to 600 seconds, and any failure is wrapped with the
        /// file and container names.
        /// </summary>
        private void DeleteBlob(CloudBlobContainer container, string fileName)
        {
            try
            {
                var blob = container.GetPageBlobReference(fileName);
                var operationContext = new OperationContext { ClientRequestID = Guid.NewGuid().ToString() };
                var blobRequestOptions = new BlobRequestOptions { MaximumExecutionTime = TimeSpan.FromSeconds(600) };
                blob.DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots, null, blobRequestOptions, operationContext);
            }
            catch (Exception ex)
            {
                throw new RcmReprotectAgentException(
                    RcmReprotectAgentException.BlobDeletionFailed(fileName, container.Name),
                    ex);
            }
        }

        /// <summary>
        /// File.Delete does not throw when the file itself is absent. Other failures are wrapped
        /// with the path.
        /// </summary>
        private void DeleteLocalFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                throw new RcmReprotectAgentException(
                    RcmReprotectAgentException.LocalFileDeletionFailed(filePath), ex);
            }
        }

        /// <summary>
        /// Each file gets its own DifferentialFileDeleter sharing the container, state manager,
        /// snapshot settings, tokens and settings-changed event. A failure is recorded and
        /// rethrown, which faults the block and so the pipeline wait.
        /// </summary>
        private ActionBlock<IDifferentialFileToDelete> CreateDeleteBlock(
            string sourceMachineId,
            string sourceDiskId,
            string targetDeviceId,
            IReplicationStateManager replicationStateManager,
            CancellationTokenSource internalTokenSource,
            CancellationTokenSource linkedCts)
        {
            // Same adapter identifier and SAS provider as the apply block and enumeration, so all
            // three work against the same log container from the snapshot settings.
            var storageAdapter = StorageAdapterFactory.GetStorageAdapter(
                    "bbdee2c8-73c3-400d-9014-0fff1b376d73",
                    this,
                    this.LoggerInstance);

            var container = storageAdapter.GetLogFileContainer(
                this.currentDrainLogsSettings.TransportSettings.StorageAccountArmId,
                this.currentDrainLogsSettings.TransportSettings.ContainerName);

            var deleterAction = new Func<IDifferentialFileToDelete, Task>(async differentialFileToDelete =>
            {
                var operationStartTime = MonotonicTime.Now;
                try
                {
                    var differentialFileDeleter = new DifferentialFileDeleter(
                        container,
                        sourceMachineId,
                        sourceDiskId,
                        targetDeviceId,
                        replicationStateManager,
                        this.currentDrainLogsSettings,
                        internalTokenSource,
                        this.CancellationToken,
                        this.settingsChangedEvent,
                        ServiceTunables.Instance,
                        ServiceProperties.Instance,
                        this,
                        this.LoggerInstance,
                        this.UpdateTaskHeartbeat);

                    await differentialFileDeleter.DeleteDifferentialFileAsync(differentialFileToDelete);

                    RcmReprotectAgentMetrics.LogOperationSucceeded(
                        "DeleteDifferential",
                        (long)(MonotonicTime.Now - operationStartTime).TotalMilliseconds,
                        new RcmReprotectAgentMetrics.OperationSucceededAnnotationType(
                            differentialFileToDelete?.FileName));
                }
                catch (Exception ex)
                {
                    var rcmAgentError = ex.ToRcmAgentError(this.LoggerInstance.GetAcceptLanguage());

                    RcmReprotectAgentMetrics.LogOperationFailed(
                        "DeleteDifferential",
                        ex.GetType().Name,
                        rcmAgentError.ErrorCode,
                        (long)(MonotonicTime.Now - operationStartTime).TotalMilliseconds,
                        new RcmReprotectAgentMetrics.OperationFailedAnnotationType(differentialFileToDelete?.FileName));
                    throw;
                }
            });

            // Deletes run up to MaxConcurrentDeletes at once. The bounded queue pushes back on the
            // apply block when deletions lag.
            var executionOptions = new ExecutionDataflowBlockOptions
            {
                MaxDegreeOfParallelism = this.DrainActionTunables.MaxConcurrentDeletes,
                BoundedCapacity = this.DrainActionTunables.MaxQueueLengthForDifferentialDeleter,
                CancellationToken = linkedCts.Token
            };
            return new ActionBlock<IDifferentialFileToDelete>(deleterAction, executionOptions);
        }

        /// <summary>
        /// Apply runs with MaxDegreeOfParallelism 1, so differentials are written to the target one
        /// at a time. Since TransformBlock keeps output in input order by default, that is the
        /// enumerated order the state manager validated.
        /// </summary>
        private TransformBlock<IReadyToApplyDifferentialFile, IDifferentialFileToDelete> CreateApplyBlock(
            string sourceMachineId,
            string sourceDiskId,
            string targetDeviceId,
            IReplicationStateManager replicationStateManager,
            CancellationTokenSource internalTokenSource,
            CancellationTokenSource linkedCts)
        {
            var storageAdapter = StorageAdapterFactory.GetStorageAdapter(
                    "bbdee2c8-73c3-400d-9014-0fff1b376d73",
                    this,
                    this.LoggerInstance);

            var container = storageAdapter.GetLogFileContainer(
                this.currentDrainLogsSettings.TransportSettings.StorageAccountArmId,
                this.currentDrainLogsSettings.TransportSettings.ContainerName);

            var applierAction = new Func<IReadyToApplyDifferentialFile, Task<IDifferentialFileToDelete>>(async readyToApplyDifferential =>
            {
                var operationStartTime = MonotonicTime.Now;
                try
                {
                    var differentialFileApplier = new DifferentialFileApplier(
                            container,
                            sourceMachineId,
                            sourceDiskId,
                            targetDeviceId,
                            replicationStateManager,
                            this.currentDrainLogsSettings,
                            internalTokenSource,
                            this.CancellationToken,
                            this.settingsChangedEvent,
                            ServiceTunables.Instance,
                            ServiceProperties.Instance,
                            this.LoggerInstance,
                            this.UpdateTaskHeartbeat);
                    // The applier returns the item handed on to the delete block. The
                    // ready-to-apply object is disposed only after a successful apply and its
                    // metric.
                    var differentialFileToDelete = await differentialFileApplier
                        .ApplyDifferentialFileAsync(readyToApplyDifferential);

                    // The annotation is the differential file name and payload size joined by a
                    // semicolon, for example "name;1048576".
                    string applySize = $"{readyToApplyDifferential?.DownloadedDifferentialFile?.DifferentialFile?.DifferentialFileName};{readyToApplyDifferential?.DownloadedDifferentialFile?.DifferentialFile?.PayloadSize}";
                    RcmReprotectAgentMetrics.LogOperationSucceeded(
                        "Apply",
                        (long)(MonotonicTime.Now - operationStartTime).TotalMilliseconds,
                        new RcmReprotectAgentMetrics.OperationSucceededAnnotationType(applySize));
                    readyToApplyDifferential?.Dispose();
                    return differentialFileToDelete;
                }
                catch (Exception ex)
                {
                    var rcmAgentError = ex.ToRcmAgentError(this.LoggerInstance.GetAcceptLanguage());

                    RcmReprotectAgentMetrics.LogOperationFailed(
                        "Apply",
                        ex.GetType().Name,
                        rcmAgentError.ErrorCode,
                        (long)(MonotonicTime.Now - operationStartTime).TotalMilliseconds,
                        new RcmReprotectAgentMetrics.OperationFailedAnnotationType(readyToApplyDifferential?.DownloadedDifferentialFile?.DifferentialFile?.DifferentialFileName));
                    throw;
                }
            });

            var executionDataflowBlockOptions = new ExecutionDataflowBlockOptions
            {
                BoundedCapacity = this.DrainActionTunables.MaxQueueLengthForDifferentialApplier,
                MaxDegreeOfParallelism = 1,
                CancellationToken = linkedCts.Token
            };
            return new TransformBlock<IReadyToApplyDifferentialFile, IDifferentialFileToDelete>(applierAction, executionDataflowBlockOptions);
        }

        /// <summary>
        /// Parsing is synchronous but may run on several files at once. TransformBlock keeps output
        /// in input order by default, so parallel parsing does not reorder files reaching the
        /// serial apply block.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = Constants.GeneralCatchClauseAllowed)]
        private TransformBlock<IDownloadedDifferentialFile, IReadyToApplyDifferentialFile> CreateParserBlock(CancellationTokenSource internalTokenSource, CancellationTokenSource linkedCts)
        {
            var parserAction = new Func<IDownloadedDifferentialFile, IReadyToApplyDifferentialFile>(downloadedDifferential =>
            {
                var operationStartTime = MonotonicTime.Now;
                try
                {
                    var parser = new DifferentialFileParser(
                        internalTokenSource,
                        this.CancellationToken,
                        this.settingsChangedEvent,
                        this.LoggerInstance);

                    // The OS type string from the snapshot is converted for every file, and the
                    // logger's debug flag is read from the base tunables, which must implement
                    // ILoggerTunables for the cast to succeed.
                    var svOsValue = this.ConvertToSvOsVal(this.currentDrainLogsSettings.SourceMachineOsType);

                    var debugLoggingEnabled = ((ILoggerTunables)this.Tunables).DebugLoggingEnabled;

                    var readyToApplyDifferential = parser.Parse(
                        downloadedDifferential,
                        new DifferentialFileParserSettings(svOsValue, debugLoggingEnabled));

                    RcmReprotectAgentMetrics.LogOperationSucceeded(
                        "Parse",
                        (long)(MonotonicTime.Now - operationStartTime).TotalMilliseconds,
                        new RcmReprotectAgentMetrics.OperationSucceededAnnotationType(downloadedDifferential?.DifferentialFile?.PayloadSize.ToString()));
                    return readyToApplyDifferential;
                }
                catch (Exception ex)
                {
                    var rcmAgentError = ex.ToRcmAgentError(this.LoggerInstance.GetAcceptLanguage());

                    RcmReprotectAgentMetrics.LogOperationFailed(
                        "Parse",
                        ex.GetType().Name,
                        rcmAgentError.ErrorCode,
                        (long)(MonotonicTime.Now - operationStartTime).TotalMilliseconds,
                        new RcmReprotectAgentMetrics.OperationFailedAnnotationType(downloadedDifferential?.DifferentialFile?.DifferentialFileName));
                    throw;
                }
            });

            var executionDataflowBlockOptions = new ExecutionDataflowBlockOptions
            {
                BoundedCapacity = this.DrainActionTunables.MaxQueueLengthForDifferentialParser,
                MaxDegreeOfParallelism = this.DrainActionTunables.MaxConcurrentFilesToParse,
                CancellationToken = linkedCts.Token
            };
            return new TransformBlock<IDownloadedDifferentialFile, IReadyToApplyDifferentialFile>(parserAction, executionDataflowBlockOptions);
        }

        /// <summary>
        /// Downloads run in parallel up to MaxConcurrentDownloads, and the bounded queue limits how
        /// many enumerated files wait for download. Output order follows input order, so later
        /// stages still see the enumerated sequence.
        /// </summary>
        private TransformBlock<IDifferentialFile, IDownloadedDifferentialFile> CreateDownloadBlock(
            CancellationTokenSource internalTokenSource,
            CancellationTokenSource linkedCts)
        {
            var downloadAction = new Func<IDifferentialFile, Task<IDownloadedDifferentialFile>>(async differentialToDownload =>
            {
                var operationStartTime = MonotonicTime.Now;
                try
                {
                    // The checksum setting is read only to report it in the download stats.
                    var checkSumCheckAtDownload = ServiceTunables.Instance.IsChecksumValidationEnabled;
                    var differentialDownloader = new DifferentialFileDownloader(
                        internalTokenSource,
                        this.CancellationToken,
                        this.settingsChangedEvent,
                        ServiceTunables.Instance,
                        this.LoggerInstance);
                    var downloadedDifferential = await differentialDownloader.DownloadAsync(differentialToDownload);

                    // FileSize is the payload size reported by enumeration, not a byte count
                    // measured from the download.
                    var downloadStats = new DownloadStats()
                    {
                        FileSize = (differentialToDownload?.PayloadSize).Value,
                        IsChecksumValidationEnabled = checkSumCheckAtDownload,
                    };
                    RcmReprotectAgentMetrics.LogOperationSucceeded(
                        "Download",
                        (long)(MonotonicTime.Now - operationStartTime).TotalMilliseconds,
                        new RcmReprotectAgentMetrics.OperationSucceededAnnotationType(RcmDataContractUtils.JsonSerialize(downloadStats)));
                    return downloadedDifferential;
                }
                catch (Exception ex)
                {
                    var rcmAgentError = ex.ToRcmAgentError(this.LoggerInstance.GetAcceptLanguage());

                    RcmReprotectAgentMetrics.LogOperationFailed(
                        "Download",
                        ex.GetType().Name,
                        rcmAgentError.ErrorCode,
                        (long)(MonotonicTime.Now - operationStartTime).TotalMilliseconds,
                        new RcmReprotectAgentMetrics.OperationFailedAnnotationType(differentialToDownload?.DifferentialFileName));
                    throw;
                }
            });

            var executionDataflowBlockOptions = new ExecutionDataflowBlockOptions
            {
                BoundedCapacity = this.DrainActionTunables.MaxQueueLengthForDifferentialDownloader,
                MaxDegreeOfParallelism = this.DrainActionTunables.MaxConcurrentDownloads,
                CancellationToken = linkedCts.Token
            };
            return new TransformBlock<IDifferentialFile, IDownloadedDifferentialFile>(downloadAction, executionDataflowBlockOptions);
        }

        /// <summary>
        /// Lists at most MaxDiferentialFilesToEnumerate differentials for this pair. The list is
        /// keyed by source machine, disk, target disk, pair and session from the snapshot settings,
        /// and is used as the order for the whole pipeline. Failures are recorded and rethrown.
        /// </summary>
        private List<IDifferentialFile> EnumerateDifferentialFiles()
        {
            var differentialFiles = new List<IDifferentialFile>();

            var operationStartTime = MonotonicTime.Now;
            try
            {
                var storageAdapter = StorageAdapterFactory.GetStorageAdapter(
                        "bbdee2c8-73c3-400d-9014-0fff1b376d73",
                        this,
                        this.LoggerInstance);

                var container = storageAdapter.GetLogFileContainer(
                    this.currentDrainLogsSettings.TransportSettings.StorageAccountArmId,
                    this.currentDrainLogsSettings.TransportSettings.ContainerName);
                var presentReplicationLogsToDrainInput = new PresentReplicationLogsToDrainInput()
                {
                    SourceMachineId = this.rcmActionSignature.SourceMachineId,
                    SourceDiskId = this.rcmActionSignature.DiskId,
                    TargetDiskId = this.currentDrainLogsSettings.TargetDiskId,
                    ReplicationPairId = this.currentDrainLogsSettings.ReplicationPairId,
                    ReplicationSessionId = this.currentDrainLogsSettings.ReplicationSessionId,
                    LogStorageAccountArmId = this.currentDrainLogsSettings.TransportSettings.StorageAccountArmId,
                    LogStorageContainerName = this.currentDrainLogsSettings.TransportSettings.ContainerName,
                };
                // The handler receives the task token and heartbeat callback, so a long listing
                // can be canceled and keeps the task alive.
                differentialFiles = ((IPresentReplicationLogsToDrainHandler)new PresentReplicationLogsToDrainHandler<LogContext>(
                        container,
                        this.CancellationToken,
                        this.UpdateTaskHeartbeat,
                        this.LogContext,
                        this.LoggerInstance))
                    .GetLogsToPresent(presentReplicationLogsToDrainInput, DrainActionTunables.MaxDiferentialFilesToEnumerate);

                RcmReprotectAgentMetrics.LogOperationSucceeded(
                    "Enumerate",
                    (long)(MonotonicTime.Now - operationStartTime).TotalMilliseconds,
                    new RcmReprotectAgentMetrics.OperationSucceededAnnotationType(differentialFiles.Count.ToString()));
            }
            catch (Exception ex)
            {
                var rcmAgentError = ex.ToRcmAgentError(this.LoggerInstance.GetAcceptLanguage());

                RcmReprotectAgentMetrics.LogOperationFailed(
                    "Enumerate",
                    ex.GetType().Name,
                    rcmAgentError.ErrorCode,
                    (long)(MonotonicTime.Now - operationStartTime).TotalMilliseconds,
                    new RcmReprotectAgentMetrics.OperationFailedAnnotationType(string.Empty));
                throw;
            }

            return differentialFiles;
        }

        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = Constants.GeneralCatchClauseAllowed)]
        private void SetAutoResync(Exception ex, IReplicationStateManager replicationStateManager)
        {
            this.IsResyncRequired = true;
            var resyncRequiredError = "ResyncRequiredUnknownReason";
            Dictionary<string, string> messageParams = null;
            if (ex is RcmReprotectAgentException replicationAgentException)
            {
                resyncRequiredError = replicationAgentException.ErrorCode.ToString();
                messageParams = replicationAgentException.MessageParameters;
            }
            else if (ex is RcmAgentException agentException)
            {
                resyncRequiredError = agentException.ErrorCode.ToString();
                messageParams = agentException.MessageParameters;
            }
            else
            {
                var callInfo = CallInfo.Site();
                var message = $"Encountered unexpected exception type {ex.GetType()}; " +
                    $"all resync required exceptions are expected to be either of type " +
                    $"{nameof(RcmReprotectAgentException)} or of type {nameof(RcmAgentException)}";

                this.LoggerInstance.LogError(callInfo, message);
                AgentMetrics.LogUnexpectedCodePathHit(callInfo.MethodName, new AgentMetrics.UnexpectedCodePathHitAnnotationType(callInfo.FilePath, callInfo.LineNumber.ToString(), message));
            }

            // The false argument marks this as an automatic resync. A failure here is only logged,
            // and IsResyncRequiredSetOnRcm keeps its previous value.
            try
            {
                replicationStateManager.SetResyncRequired(
                this.currentSerializedReplicationContext,
                this.currentDrainLogsSettings,
                new ResyncRequiredDetails(resyncRequiredError, false, messageParams));
                this.IsResyncRequiredSetOnRcm = true;
            }
            catch (Exception exception)
            {
                LoggerInstance.LogException(CallInfo.Site(), exception,
                    $"Error occured while settings resync required; Resync required error:'{resyncRequiredError}'");
            }
        }

        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = Constants.GeneralCatchClauseAllowed)]
        private void SetManualResync(Exception ex, IReplicationStateManager replicationStateManager)
        {
            // Same flow as SetAutoResync, but it also raises IsUserActionRequiredForReplication
            // and passes true to mark the resync as manual.
            this.IsResyncRequired = true;
            this.IsUserActionRequiredForReplication = true;

            var resyncRequiredError = "ResyncRequiredUnknownReason";
            Dictionary<string, string> messageParams = null;
            if (ex is RcmReprotectAgentException replicationAgentException)
            {
                resyncRequiredError = replicationAgentException.ErrorCode.ToString();
                messageParams = replicationAgentException.MessageParameters;
            }
            else if (ex is RcmAgentException agentException)
            {
                resyncRequiredError = agentException.ErrorCode.ToString();
                messageParams = agentException.MessageParameters;
            }
            else
            {
                var callInfo = CallInfo.Site();
                var message = $"Encountered unexpected exception type {ex.GetType()}; " +
                    $"all resync required exceptions are expected to be either of type " +
                    $"{nameof(RcmReprotectAgentException)} or of type {nameof(RcmAgentException)}";

                this.LoggerInstance.LogError(callInfo, message);
                AgentMetrics.LogUnexpectedCodePathHit(callInfo.MethodName, new AgentMetrics.UnexpectedCodePathHitAnnotationType(callInfo.FilePath, callInfo.LineNumber.ToString(), message));
            }

            try
            {
                replicationStateManager.SetResyncRequired(
                    this.currentSerializedReplicationContext,
                    this.currentDrainLogsSettings,
                    new ResyncRequiredDetails(resyncRequiredError, true, messageParams));
                this.IsResyncRequiredSetOnRcm = true;
            }
            catch (Exception exception)
            {
                LoggerInstance.LogException(CallInfo.Site(), exception,
                    $"Error occured while settings resync required; Resync required error:'{resyncRequiredError}'");
            }
        }

        /// <summary>
        /// Reconciles local resync state with the RCM settings across four cases. If both report
        /// resync, the local user-action flag is kept. If only RCM reports it, the details are
        /// persisted on disk. If only local state reports it, the details are pushed to RCM once,
        /// with retries on later runs until one succeeds. If neither does, every resync flag is
        /// cleared.
        /// </summary>
        private void CheckAndSetResyncRequiredStatus(IReplicationStateManager replicationStateManager)
        {
            if (replicationStateManager.IsResyncRequired && this.currentDrainLogsSettings.IsResyncRequired)
            {
                this.IsResyncRequired = true;
                this.IsResyncRequiredSetOnRcm = true;
                this.IsUserActionRequiredForReplication = replicationStateManager.IsUserActionRequired;
            }
            else if (replicationStateManager.IsResyncRequired == false && this.currentDrainLogsSettings.IsResyncRequired)
            {
                replicationStateManager.PersistResyncRequiredOnDisk(this.currentSerializedReplicationContext, this.currentDrainLogsSettings);
                this.IsResyncRequired = true;
                this.IsResyncRequiredSetOnRcm = true;
                this.IsUserActionRequiredForReplication = false;
            }
            else if (replicationStateManager.IsResyncRequired && this.currentDrainLogsSettings.IsResyncRequired == false)
            {
                // IsUserActionRequiredForReplication is left untouched in this case, so a value
                // set earlier by SetManualResync still applies.
                this.IsResyncRequired = true;
                if (!this.IsResyncRequiredSetOnRcm)
                {
                    try
                    {
                        replicationStateManager.SetResyncRequiredFromFile(this.currentSerializedReplicationContext, this.currentDrainLogsSettings);
                        this.IsResyncRequiredSetOnRcm = true;
                    }
                    catch (Exception ex)
                    {
                        LoggerInstance.LogException(
                            ex: ex,
                            message: "Error occurred while setting resync required on RCM from details persisted on disk; operation will be retried in next invocation.");
                        this.IsResyncRequiredSetOnRcm = false;
                    }
                }
            }
            else
            {
                this.IsResyncRequired = false;
                this.IsResyncRequiredSetOnRcm = false;
                this.IsUserActionRequiredForReplication = false;
            }
        }

        /// <summary>
        /// Validates if files are in order or not.
        /// </summary>
        /// <param name="replicationStateManager">Instance of <see cref="IReplicationStateManager"/>.</param>
        /// <param name="diffFiles">List of the files to be processed.</param>
        private void ValidateDifferentialFilesAreInOrder(
            IReplicationStateManager replicationStateManager,
            List<IDifferentialFile> diffFiles)
        {
            // Exceptions thrown for out-of-order files pass straight to the caller, whose catch
            // clauses handle resync exceptions.
            replicationStateManager.ValidateDifferentialsAreInOrder(diffFiles, this.currentDrainLogsSettings);
        }

        private void InitializeActionHandlerPayload()
        {
            // The copy and the event reset share one lock with RefreshSettings. A change either
            // lands before the snapshot, and is included and cleared, or after it, and leaves the
            // event set for the running workers. No signal is lost in between.
            lock (this.agentSettingsLockObject)
            {
                this.currentSerializedReplicationContext = this.newSerializedReplicationContext;
                this.currentDrainLogsSettings = this.newDrainLogsSettings;
                this.currentSessionTrackingDetails = this.newSessionTrackingDetails;
                this.settingsChangedEvent.Reset();
            }
        }

        /// <summary>
        /// Renews container sas uri. No-op if sas if it is not within configured renewal window.
        /// </summary>
        private void RenewSasIfRequired()
        {
            // Three outcomes. Outside the renewal window, the request flag is cleared and nothing
            // is sent. Inside it with no request made yet, RCM is asked to renew. Inside it after
            // a successful request, nothing is sent until new settings carrying a later expiry
            // take the SAS out of the window.
            if (!this.IsSasRenewalRequired)
            {
                this.isSasRenewalRequested = false;
                return;
            }

            if (!this.isSasRenewalRequested)
            {
                // A failed attempt leaves the flag false, so the next call within the window tries
                // again.
                if (this.TryRenewLogContainerSasUri())
                {
                    this.isSasRenewalRequested = true;
                }
            }
        }

        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = Constants.GeneralCatchClauseAllowed)]
        private bool TryRenewLogContainerSasUri()
        {
            // Returns false after logging most failures, so the caller simply retries later.
            // Errors that report the machine or disk as unknown are logged and rethrown, ending
            // the caller's current operation.
            var success = false;

            try
            {
                var rcmApiInvoker = new RcmApiInvoker();
                rcmApiInvoker.RenewLogContainerSas(
                    this.rcmActionSignature.SourceMachineId,
                    this.rcmActionSignature.DiskId);
                success = true;
            }
            catch (RcmException rcmException) when (rcmException.ErrorCode == "MachineDoesNotExist"
                                                  || rcmException.ErrorCode == "InvalidSourceDiskId")
            {
                Logger.Instance.LogException(
                    ex: rcmException,
                    message: $"Error occured while trying to renew log container sas uri with error code '{rcmException.ErrorCode}'.");

                throw rcmException;
            }
            catch (Exception ex)
            {
                LoggerInstance.LogException(ex: ex);
            }

            return success;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = Constants.OsTypeReceivedWillNeverBeNull)]
        private SvOsVal ConvertToSvOsVal(string osType)
        {
            // The match is exact and case-sensitive: "Windows" maps to SvWinOs and "Linux" to
            // SvLinuxOs. Null, whitespace or any other string, such as "windows", is logged as an
            // error and becomes OsUnknown rather than failing the parse.
            SvOsVal svOsVal;
            if (string.IsNullOrWhiteSpace(osType))
            {
                LoggerInstance.LogError(
                    CallInfo.Site(),
                    "Value of OS type received from RCM is null or whitespace; " +
                    "assigning the operating system value as unknown.");
                svOsVal = SvOsVal.OsUnknown;
            }
            else
            {
                switch (osType)
                {
                    case "Windows":
                        svOsVal = SvOsVal.SvWinOs;
                        break;

                    case "Linux":
                        svOsVal = SvOsVal.SvLinuxOs;
                        break;

                    default:
                        LoggerInstance.LogError(
                            CallInfo.Site(),
                            $"Forgot to add conversion logic for OS type '{osType}'; " +
                            "assigning the operating system value as unknown.");
                        svOsVal = SvOsVal.OsUnknown;
                        break;
                }
            }

            return svOsVal;
        }
    }
}
