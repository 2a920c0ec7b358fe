/*
 * Tracks, per source machine and disk, how far change differentials have been applied. For each
 * incoming differential it decides whether to apply, skip, stop, or stop and flag a resync. State
 * is kept in two places. One is an applied-info JSON file with its in-memory copy (last applied
 * file name, bookmarks, RPO and final-cycle result); the other is a resync-required JSON file
 * whose presence sets the resync flags on construction. GetDifferentialApplyDetails gives the
 * verdict before a differential is applied, and UpdateLastAppliedDifferentialInfo records it
 * afterwards, so each decision compares against the last recorded differential. Ordering compares
 * (end time, sequence number, continuation id) triples against the previous differential and the
 * sync session bounds; restricted mode stops apply once the expected final bookmark arrives or is
 * judged dropped.
 */
namespace RcmReprotectAgent.Service
{
    using Constants = RcmAgentCommonLib.Utilities.Constants;
    using RcmReprotectAgent.Utilities;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using global::LoggerInterface;
    using RcmAgentCommonLib.LoggerInterface;
    using RcmAgentCommonLib.Storage.LocalFile;
    using RcmAgentCommonLib.Utilities;
    using RcmContract;
    using RcmReprotectAgent.ChangeLogApplier.Applier.Contract;
    using RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract;
    using RcmReprotectAgent.ChangeLogApplier.Enumerator.Impl;
    using RcmReprotectAgent.ChangeLogApplier.Parser.Contract;
    using RcmReprotectAgent.LoggerInterface;

    /// <summary>
    /// Each instance is bound to one source machine id and disk id, and every file path it uses is
    /// derived from those plus the root and subfolder paths, so two instances for the same pair
    /// read and overwrite the same files.
    /// </summary>
    public class ReplicationStateManager : IReplicationStateManager
    {
        /// <summary>
        /// Set from the resync file on construction and by PersistResyncRequiredOnDisk; nothing in
        /// this class clears it, so once true every later update is recorded without new bookmarks.
        /// </summary>
        private bool isResyncRequired;
        /// <summary>
        /// Copied from the stored or newly persisted resync input; stays false when the resync file
        /// exists but cannot be parsed.
        /// </summary>
        private bool isUserActionRequired;
        /// <summary>
        /// Starts true and is only re-evaluated while still true in IsDifferentialRecoverable, so
        /// once a differential's predecessor end reaches the sync session end it stays false for
        /// the life of the instance.
        /// </summary>
        private bool isInQuasiState;

        public ReplicationStateManager(
            string sourceMachineId,
            string sourceDiskId,
            string appliedInfoDirectoryPath,
            ReprotectAgentDrainLogSettings drainLogSettings,
            ReplicationProperties replicationProperties,
            string replicationStateRootFolderPath)
        {
            this.SourceMachineId = sourceMachineId;
            this.SourceDiskId = sourceDiskId;
            this.ReplicationProperties = replicationProperties;
            this.ReplicationStateRootFolderPath = replicationStateRootFolderPath;
            this.AppliedInfoDirectoryPath = appliedInfoDirectoryPath;

            // Creates the applied-info directory when it is missing; an existing directory is left
            // as it is.
            if (!Directory.Exists(this.AppliedInfoDirectoryPath))
            {
                CommonUtils.CreateDirectory(this.AppliedInfoDirectoryPath);
            }

            // The path must be set before the File.Exists check below and before
            // TryGetResyncRequiredDetailsOnDisk, which reads this property.
            this.ResyncRequiredFilePath = ReplicationStatePathUtils.GetResyncRequiredFilePath(
                sourceMachineId, sourceDiskId, this.ReplicationStateRootFolderPath, this.ReplicationProperties.ReplicationStateSubFolderPath);
            // A fresh instance assumes it is still inside the quasi window until a differential
            // shows otherwise.
            this.isInQuasiState = true;
            this.isResyncRequired = false;
            this.isUserActionRequired = false;
            this.ReplicationStateManagerTunables = ServiceTunables.Instance;

            // A present resync file marks resync required even if its contents fail to parse; in
            // that case the user-action flag keeps its false default.
            if (File.Exists(this.ResyncRequiredFilePath))
            {
                this.isResyncRequired = true;
                AzureToOnPremSetResyncRequiredInput resyncInput;
                if (this.TryGetResyncRequiredDetailsOnDisk(out resyncInput))
                {
                    this.isUserActionRequired = resyncInput.IsUserActionRequired;
                }
            }

            // Order matters: the applied status must be read before the last applied differential
            // is rebuilt from its file name and before the final-cycle checks below; a missing or
            // unreadable file yields null for both.
            this.AppliedLogsStatus = this.GetAppliedLogsStatus();
            this.LastAppliedDifferential = this.GetLastAppliedDifferential(this.AppliedLogsStatus);
            this.IsApplyToBeStoppedInRestrictedMode = false;

            // A stored final-cycle result is cleared when restricted mode is off or when it
            // belongs to a different bookmark id, compared case-insensitively, so a result from an
            // earlier restricted session cannot stop the current one. Example: stored id 'abc'
            // with restricted mode expecting 'ABC' is kept.
            if (this.AppliedLogsStatus != null && this.AppliedLogsStatus.FinalReplicationCycleDetails != null)
            {
                if (!drainLogSettings.RestrictedUntilSpecifiedBookmark
                    || string.Compare(
                        drainLogSettings.FinalReplicationBookmarkId,
                        this.AppliedLogsStatus.FinalReplicationCycleDetails.BookmarkId,
                        StringComparison.OrdinalIgnoreCase) != 0)
                {
                    this.ResetFinalReplicationCycleAppliedDetails();
                }
            }

            // Re-checked after the possible reset: if the reset ran, the final-cycle details are
            // now null and apply is not stopped; only a kept Succeeded or Failed result stops
            // apply at startup.
            if (this.AppliedLogsStatus != null && this.AppliedLogsStatus.FinalReplicationCycleDetails != null)
            {
                if (this.AppliedLogsStatus.FinalReplicationCycleDetails.Status == FinalReplicationCycleStatus.Succeeded
                    || this.AppliedLogsStatus.FinalReplicationCycleDetails.Status == FinalReplicationCycleStatus.Failed)
                {
                    this.IsApplyToBeStoppedInRestrictedMode = true;
                }
            }
        }

        public bool IsResyncRequired
        {
            get { return this.isResyncRequired; }
        }

        public bool IsUserActionRequired
        {
            get { return this.isUserActionRequired; }
        }

        /// <summary>
        /// Becomes true when the final bookmark is received, when it is judged dropped, or when a
        /// finished final-cycle result is loaded; nothing here sets it back to false after
        /// construction.
        /// </summary>
        public bool IsApplyToBeStoppedInRestrictedMode { get; private set; }

        private string SourceMachineId { get; }

        private string SourceDiskId { get; }

        private string AppliedInfoDirectoryPath { get; }

        private string ResyncRequiredFilePath { get; }

        /// <summary>
        /// Kept in step with AppliedLogsStatus: both are replaced only after the applied-info file
        /// has been written, and ordering checks compare new differentials against this one.
        /// </summary>
        private IDifferentialFile LastAppliedDifferential { get; set; }

        /// <summary>
        /// In-memory copy of the applied-info file; null when the file was missing or unparsable,
        /// which UpdateFinalReplicationCycleFailed and the bookmark carry-forward tolerate, while
        /// ResetFinalReplicationCycleAppliedDetails throws.
        /// </summary>
        private ReplicationAppliedLogsStatus AppliedLogsStatus { get; set; }

        private ReplicationProperties ReplicationProperties { get; }

        private string ReplicationStateRootFolderPath { get; }

        /// <summary>
        /// Taken from the ServiceTunables singleton; holds the RPO threshold and the lag-check
        /// settings used by GetDifferentialApplyDetails.
        /// </summary>
        private IReplicationStateManagerTunables ReplicationStateManagerTunables { get; }

        public void ValidateDifferentialsAreInOrder(
            List<IDifferentialFile> differentials,
            ReprotectAgentDrainLogSettings drainLogSettings)
        {
            // Dry-runs the ordering rules over a batch without changing stored state: each
            // differential is checked against the one before it in the list, the first against the
            // last applied one, and the first StopAndSetResyncRequired verdict throws through its
            // details. An empty list does nothing.
            if (differentials.Any())
            {
                IDifferentialFile previousDiff = this.LastAppliedDifferential;
                foreach (IDifferentialFile diff in differentials)
                {
                    DifferentialApplyDetails applyDetails = this.GetDifferentialOrderingApplyDetails(diff, previousDiff, drainLogSettings);
                    if (applyDetails.ApplyType == DifferentialApplyType.StopAndSetResyncRequired)
                    {
                        applyDetails.ResyncRequiredDetails.ThrowResyncRequiredException();
                    }

                    // The predecessor advances even when the verdict was Skip, so the next list
                    // entry is compared with this one.
                    previousDiff = diff;
                }
            }
        }

        public void SetResyncRequired(string replicationContext, ReprotectAgentDrainLogSettings drainLogSettings, ResyncRequiredDetails resyncRequiredDetails)
        {
            // Persists before calling the service, so if the call throws, the resync file and
            // history entry already exist and SetResyncRequiredFromFile can resend the same input.
            AzureToOnPremSetResyncRequiredInput resyncRequiredInput = this.CreateSetResyncRequiredInput(replicationContext, drainLogSettings, resyncRequiredDetails);
            this.PersistResyncRequiredOnDisk(resyncRequiredInput);

            // A new invoker is created per call; this class holds none.
            var rcmApiInvoker = new RcmApiInvoker();
            rcmApiInvoker.SetResyncRequired(resyncRequiredInput);
        }

        public void SetResyncRequiredFromFile(string replicationContext, ReprotectAgentDrainLogSettings drainLogSettings)
        {
            AzureToOnPremSetResyncRequiredInput resyncRequiredInput;
            // Resends the persisted input with its original detection time and reason; if the file
            // is missing or unreadable a fresh input with the unknown-reason code is built, and
            // that fallback is not written to disk.
            if (!this.TryGetResyncRequiredDetailsOnDisk(out resyncRequiredInput))
            {
                resyncRequiredInput = this.CreateSetResyncRequiredInput(
                    replicationContext,
                    drainLogSettings,
                    new ResyncRequiredDetails(ResyncReasonCode.ResyncRequiredUnknownReason));
            }

            var rcmApiInvoker = new RcmApiInvoker();
            rcmApiInvoker.SetResyncRequired(resyncRequiredInput);
        }

        public void PersistResyncRequiredOnDisk(string replicationContext, ReprotectAgentDrainLogSettings drainLogSettings)
        {
            // Records resync required locally with the unknown-reason code and sets the in-memory
            // flags, without notifying the service.
            AzureToOnPremSetResyncRequiredInput resyncRequiredInput = this.CreateSetResyncRequiredInput(
                    replicationContext,
                    drainLogSettings,
                    new ResyncRequiredDetails(ResyncReasonCode.ResyncRequiredUnknownReason));
            this.PersistResyncRequiredOnDisk(resyncRequiredInput);
        }

        /// <summary>
        /// Records a differential as the last applied one: its name, bookmarks, RPO and any
        /// final-cycle result go to the applied-info file, and restricted-mode apply may be
        /// stopped.
        /// </summary>
        public void UpdateLastAppliedDifferentialInfo(string targetDeviceName, IReadyToApplyDifferentialFile readyToApplyDifferential, ReprotectAgentDrainLogSettings drainLogSettings)
        {
            // Same path that GetAppliedLogsStatus reads, so a later instance for this disk loads
            // what is written here.
            string appliedLogsFilePath = ReplicationStatePathUtils.GetAppliedInfoFilePath(this.SourceMachineId, this.SourceDiskId, this.ReplicationStateRootFolderPath, this.ReplicationProperties.ReplicationStateSubFolderPath);
            IDifferentialFile differentialToStore = readyToApplyDifferential.DownloadedDifferentialFile.DifferentialFile;

            // Chances of stale status details after resync session are
            // 1. Replication cycle was in restricted mode
            // 2. Replication cycle has applied some logs and differentials have crossed final expected bookmark.
            // 3. Replication cycle gets into window where it can still apply differentials but hasn't seen the expected bookmark.
            // Kindly note that we have still not issued return op(s) for all blocks in previous differentials.
            // Above flow results in start of the resync session and the "last applied l2 mark" gets reset just
            // after the resync session ends. Any stale bookmark seen and applied later by replication cycle
            // adds wrong entry of the "last applied l2 mark" in the algorithm.
            // To avoid such scenarios, we need to record bookmarks only if we are initialized
            // with appropriate bookmarks and resync didn't happen.
            bool recordBookmarks = this.IsDifferentialRecoverable(differentialToStore, drainLogSettings);

            // Persist crash consistent bookmark details.
            BookmarkDetails crashConsistentBookmarkDetails;
            // When bookmarks are not to be recorded, or this differential carries no
            // crash-consistent bookmark, the previously stored one is carried forward, or null if
            // none was stored.
            if (!recordBookmarks || !this.ContainsBookmarkOfSpecifiedType(readyToApplyDifferential.ParsedDifferentialMetadata, StreamRecordTags.StreamRecTypeCrashTag, out crashConsistentBookmarkDetails))
            {
                crashConsistentBookmarkDetails = this.AppliedLogsStatus?.CrashConsistentBookmarkDetails;
            }

            // Persist app consistent bookmark details.
            BookmarkDetails appConsistentBookmarkDetails;
            // Same carry-forward rule for the app-consistent bookmark, which is identified by the
            // file-system tag.
            if (!recordBookmarks || !this.ContainsBookmarkOfSpecifiedType(readyToApplyDifferential.ParsedDifferentialMetadata, StreamRecordTags.StreamRecTypeFsTag, out appConsistentBookmarkDetails))
            {
                appConsistentBookmarkDetails = this.AppliedLogsStatus?.AppConsistentBookmarkDetails;
            }

            // Stays null unless the expected final bookmark is found below, so an update for a
            // differential without that bookmark writes null final-cycle details.
            AzureToOnPremFinalReplicationApplyDetails finalReplicationDetails = null;

            // If in restricted mode, identify if we have received the final bookmark
            if (drainLogSettings.RestrictedUntilSpecifiedBookmark)
            {
                StreamRecordTags expectedBookmarkType;
                // The two application-consistent bookmark types map to the file-system tag; any
                // other type value, including null, maps to the crash tag.
                if (drainLogSettings.FinalReplicationBookmarkType == "SingleVmApplicationConsistent"
                    || drainLogSettings.FinalReplicationBookmarkType == "MultiVmApplicationConsistent")
                {
                    expectedBookmarkType = StreamRecordTags.StreamRecTypeFsTag;
                }
                else
                {
                    expectedBookmarkType = StreamRecordTags.StreamRecTypeCrashTag;
                }

                BookmarkDetails finalBookmarkDetails;
                // Only the first bookmark with the expected tag is compared with the final
                // bookmark id, and that comparison is ordinal and case-sensitive, unlike the
                // case-insensitive check in the constructor.
                if (this.ContainsBookmarkOfSpecifiedType(readyToApplyDifferential.ParsedDifferentialMetadata, expectedBookmarkType, out finalBookmarkDetails))
                {
                    if (finalBookmarkDetails.Id == drainLogSettings.FinalReplicationBookmarkId)
                    {
                        Logger.Instance.LogInfo(
                            CallInfo.Site(),
                            "Bookmark for final replication cycle has been received when operating in restricted mode. Received bookmark details:\n"
                            + $"'{finalBookmarkDetails}'.");

                        // The final bookmark counts as a success only while bookmarks are being
                        // recorded; if it arrives in a differential that is not recoverable, the
                        // cycle is recorded as failed with BookmarkReceivedInNonWriteOrderMode.
                        if (recordBookmarks)
                        {
                            RcmReprotectAgentMetrics.LogOperationSucceeded(Constants.FinalReplicationCycle, 0, new RcmReprotectAgentMetrics.OperationSucceededAnnotationType(finalBookmarkDetails.Id));
                            finalReplicationDetails = new AzureToOnPremFinalReplicationApplyDetails
                            {
                                BookmarkId = drainLogSettings.FinalReplicationBookmarkId,
                                Status = FinalReplicationCycleStatus.Succeeded,
                                FailureReason = string.Empty
                            };
                        }
                        else
                        {
                            RcmReprotectAgentMetrics.LogOperationFailed(Constants.FinalReplicationCycle, string.Empty, FinalReplicationCycleError.BookmarkReceivedInNonWriteOrderMode, 0, new RcmReprotectAgentMetrics.OperationFailedAnnotationType(finalBookmarkDetails.Id));
                            finalReplicationDetails = new AzureToOnPremFinalReplicationApplyDetails
                            {
                                BookmarkId = drainLogSettings.FinalReplicationBookmarkId,
                                Status = FinalReplicationCycleStatus.Failed,
                                FailureReason = FinalReplicationCycleError.BookmarkReceivedInNonWriteOrderMode
                            };
                        }

                        // Either outcome stops apply; the next GetDifferentialApplyDetails returns
                        // Stop.
                        this.IsApplyToBeStoppedInRestrictedMode = true;
                    }
                }
            }

            // Calculate rpo.
            TimeSpan restoreTime = DateTime.UtcNow.Subtract(DateTime.FromFileTimeUtc((long)readyToApplyDifferential.ParsedDifferentialMetadata.TimeStampLastChange.TimeInHundNanoSecondsFromJan1601));

            // Persist other details.
            var appliedDifferentialDetails = new ReplicationAppliedLogsStatus()
            {
                TargetDeviceName = targetDeviceName,
                LastAppliedLogFileName = differentialToStore.DifferentialFileName,
                CrashConsistentBookmarkDetails = crashConsistentBookmarkDetails,
                AppConsistentBookmarkDetails = appConsistentBookmarkDetails,
                FinalReplicationCycleDetails = finalReplicationDetails,
                LastAppliedChangeTimeStamp = readyToApplyDifferential.ParsedDifferentialMetadata.TimeStampLastChange.TimeInHundNanoSecondsFromJan1601,
                RpoInMinutes = restoreTime.TotalMinutes
            };

            // Atomically write applied logs file.
            CommonUtils.AtomicFileOverwrite(appliedDifferentialDetails.JsonSerialize<ReplicationAppliedLogsStatus>(), appliedLogsFilePath);

            // The cached values are replaced only after the atomic write, so if the write throws,
            // both file and cache still describe the previous differential. The stored RPO is the
            // time from this differential's last change to now; a last change 12 minutes ago
            // stores about 12.
            this.LastAppliedDifferential = differentialToStore;
            this.AppliedLogsStatus = appliedDifferentialDetails;
        }

        /// <summary>
        /// Returns the verdict for one differential; it may persist a failed final cycle as a side
        /// effect but never records the differential itself.
        /// </summary>
        public DifferentialApplyDetails GetDifferentialApplyDetails(IReadyToApplyDifferentialFile diffToApply, ReprotectAgentDrainLogSettings drainLogSettings)
        {
            // Runs first so that a dropped final bookmark detected on this differential stops
            // apply before any ordering check.
            this.CheckAndSetApplyStatusInRestrictedMode(diffToApply, drainLogSettings);

            DifferentialApplyDetails difApplyDetails;
            // Once stopped in restricted mode, every further differential gets Stop, with no
            // ordering or RPO checks.
            if (this.IsApplyToBeStoppedInRestrictedMode)
            {
                difApplyDetails = new DifferentialApplyDetails { ApplyType = DifferentialApplyType.Stop };
            }
            else
            {
                if (!drainLogSettings.RestrictedUntilSpecifiedBookmark)
                {
                    // A zero threshold turns this check off. The RPO used is the one stored at the
                    // last update, not this differential's, and the null check only fails when no
                    // applied status exists. Example: threshold 1440 minutes and stored RPO 1500
                    // gives a SlowReplication resync.
                    if (this.ReplicationStateManagerTunables.RpoThresholdRequiringResync.Ticks > 0
                        && this.AppliedLogsStatus?.RpoInMinutes != null)
                    {
                        if (this.AppliedLogsStatus.RpoInMinutes > this.ReplicationStateManagerTunables.RpoThresholdRequiringResync.TotalMinutes)
                        {
                            Logger.Instance.LogError(
                                CallInfo.Site(),
                                $"Replication for source Machine {this.SourceMachineId}" + 
                                $", source disk '{this.SourceDiskId}' is progressing slow and delayed beyond" +
                                $" permissible limits. Current RPO is {this.AppliedLogsStatus.RpoInMinutes} minutes. " +
                                $"A resynchronization is required.");

                            difApplyDetails = new DifferentialApplyDetails
                            {
                                ApplyType = DifferentialApplyType.StopAndSetResyncRequired,
                                ResyncRequiredDetails = new ResyncRequiredDetails(ResyncReasonCode.SlowReplication)
                            };

                            // Returns early, so neither the ordering checks nor the lag check run
                            // for this differential.
                            return difApplyDetails;
                        }
                    }
                }

                // Compares against the last applied differential, which is null after startup
                // without applied state.
                difApplyDetails = this.GetDifferentialOrderingApplyDetails(diffToApply.DownloadedDifferentialFile.DifferentialFile, this.LastAppliedDifferential, drainLogSettings);

                // If not in restricted mode, check if asr lag is beyond limit. Set resync.
                // Check if difapplydetails do not already come as stopandsetresyncrequired.
                // This is because resync time will get updated and rpo would reflect as zero
                if (!drainLogSettings.RestrictedUntilSpecifiedBookmark
                    && this.AppliedLogsStatus?.RpoInMinutes != null
                    && drainLogSettings.SyncSessionStartTime != 0)
                {
                    // SyncSessionStartTime is a FILETIME value; a zero value skips the lag check,
                    // as tested in the condition above.
                    DateTime syncSessionStartTime = DateTime.FromFileTimeUtc(drainLogSettings.SyncSessionStartTime);
                    double rpoInMinutes = this.AppliedLogsStatus.RpoInMinutes;

                    // An ordering verdict that already asks for resync keeps its own reason code;
                    // otherwise the lag check, when enabled, replaces any verdict, including Skip,
                    // with a SlowReplication resync. The lag evaluation, which logs and emits a
                    // metric when exceeded, runs before the enabled flag is tested.
                    if (difApplyDetails.ApplyType != DifferentialApplyType.StopAndSetResyncRequired
                        && this.IsRpoLagBeyondPermissibleLimits(syncSessionStartTime, rpoInMinutes)
                        && this.ReplicationStateManagerTunables.IsResyncDuetoRpoLagEnabled)
                    {
                        difApplyDetails = new DifferentialApplyDetails
                        {
                            ApplyType = DifferentialApplyType.StopAndSetResyncRequired,
                            ResyncRequiredDetails = new ResyncRequiredDetails(ResyncReasonCode.SlowReplication)
                        };
                    }
                }
            }

            return difApplyDetails;
        }

        /// <summary>
        /// Drops only the final-cycle result, from both the file and the cache.
        /// </summary>
        public void ResetFinalReplicationCycleAppliedDetails()
        {
            string appliedLogsFilePath = ReplicationStatePathUtils.GetAppliedInfoFilePath(this.SourceMachineId, this.SourceDiskId, this.ReplicationStateRootFolderPath, this.ReplicationProperties.ReplicationStateSubFolderPath);

            // Requires the applied status to be loaded; a null status logs an unexpected-code-path
            // metric and throws, which the constructor avoids by testing for null first.
            if (this.AppliedLogsStatus == null)
            {
                var error = "Reset final cycle routine is invoked without reading applied logs information.";
                var callInfo = CallInfo.Site();
                Logger.Instance.LogError(callInfo, error);
                var amHitInfo = new AgentMetrics.UnexpectedCodePathHitAnnotationType(callInfo.FilePath, callInfo.LineNumber.ToString(), error);
                AgentMetrics.LogUnexpectedCodePathHit(callInfo.MethodName, amHitInfo);
                throw new InvalidOperationException(error);
            }

            // Copies every stored field except the final-cycle details, which become null.
            var updatedAppliedDetails = new ReplicationAppliedLogsStatus
            {
                TargetDeviceName = this.AppliedLogsStatus.TargetDeviceName,
                LastAppliedLogFileName = this.AppliedLogsStatus.LastAppliedLogFileName,
                LastAppliedChangeTimeStamp = this.AppliedLogsStatus.LastAppliedChangeTimeStamp,
                RpoInMinutes = this.AppliedLogsStatus.RpoInMinutes,
                CrashConsistentBookmarkDetails = this.AppliedLogsStatus.CrashConsistentBookmarkDetails,
                AppConsistentBookmarkDetails = this.AppliedLogsStatus.AppConsistentBookmarkDetails,
                FinalReplicationCycleDetails = null
            };

            // Atomically write applied logs file.
            CommonUtils.AtomicFileOverwrite(updatedAppliedDetails.JsonSerialize<ReplicationAppliedLogsStatus>(), appliedLogsFilePath);
            this.AppliedLogsStatus = updatedAppliedDetails;
        }

        public void UpdateFinalReplicationCycleFailed(AzureToOnPremFinalReplicationApplyDetails finalReplicationDetails)
        {
            string appliedLogsFilePath = ReplicationStatePathUtils.GetAppliedInfoFilePath(this.SourceMachineId, this.SourceDiskId, this.ReplicationStateRootFolderPath, this.ReplicationProperties.ReplicationStateSubFolderPath);
            // Unlike the reset, a missing applied status is allowed: name fields become null and
            // the timestamp and RPO become zero, so the file can still record the failed final
            // cycle.
            var updatedAppliedDetails = new ReplicationAppliedLogsStatus
            {
                TargetDeviceName = this.AppliedLogsStatus?.TargetDeviceName,
                LastAppliedLogFileName = this.AppliedLogsStatus?.LastAppliedLogFileName,
                LastAppliedChangeTimeStamp = (ulong)(this.AppliedLogsStatus != null ? this.AppliedLogsStatus.LastAppliedChangeTimeStamp : 0L),
                RpoInMinutes = this.AppliedLogsStatus != null ? this.AppliedLogsStatus.RpoInMinutes : 0d,
                CrashConsistentBookmarkDetails = this.AppliedLogsStatus?.CrashConsistentBookmarkDetails,
                AppConsistentBookmarkDetails = this.AppliedLogsStatus?.AppConsistentBookmarkDetails,
                FinalReplicationCycleDetails = finalReplicationDetails
            };

            // Atomically write applied logs file.
            CommonUtils.AtomicFileOverwrite(updatedAppliedDetails.JsonSerialize<ReplicationAppliedLogsStatus>(), appliedLogsFilePath);
            this.AppliedLogsStatus = updatedAppliedDetails;
        }

        private void CheckAndSetApplyStatusInRestrictedMode(IReadyToApplyDifferentialFile differentialFile, ReprotectAgentDrainLogSettings drainLogSettings)
        {
            // Acts only in restricted mode and only until apply has been stopped, so the failure
            // is recorded at most once per instance; without an issue time nothing is checked.
            if (drainLogSettings.RestrictedUntilSpecifiedBookmark
                && !this.IsApplyToBeStoppedInRestrictedMode)
            {
                if (drainLogSettings.FinalReplicationBookmarkIssueTimeUtc.HasValue)
                {
                    var parsedDifferentialMetadata = differentialFile.ParsedDifferentialMetadata;
                    IDifferentialFile downloadedDifferentialFile = differentialFile.DownloadedDifferentialFile.DifferentialFile;
                    // The issue time is converted to the same 100-nanosecond-since-1601 scale as
                    // the differential timestamps so the values compare directly.
                    ulong bookmarkIssueTimeInHnsFromJan1601 = (ulong)drainLogSettings.FinalReplicationBookmarkIssueTimeUtc.Value.ToFileTimeUtc();

                    // A first change later than the bookmark issue time marks the bookmark as
                    // dropped. Example: issue time 1000 with first change 1001 fails the cycle; a
                    // first change of 1000 does not.
                    if (parsedDifferentialMetadata.TimeStampFirstChange.TimeInHundNanoSecondsFromJan1601 > bookmarkIssueTimeInHnsFromJan1601)
                    {
                        // Log an error statement and mark the final replication cycle as failed
                        var details = new AzureToOnPremFinalReplicationApplyDetails
                        {
                            BookmarkId = drainLogSettings.FinalReplicationBookmarkId,
                            Status = FinalReplicationCycleStatus.Failed,
                            FailureReason = FinalReplicationCycleError.BookmarkDropped
                        };

                        Logger.Instance.LogError(
                            CallInfo.Site(),
                            $"Received differential with end time greater than the issue time of the expected final bookmark.\n"
                            + $"Differential: '{downloadedDifferentialFile.DifferentialFileName}'\n"
                            + $"Final bookmark issue time: {bookmarkIssueTimeInHnsFromJan1601}");
                        
                        // The annotation dictionary is serialized to a JSON string for the failure
                        // metric.
                        Dictionary<string, string> annotations = new Dictionary<string, string>();
                        annotations.Add("DifferentialFileName",downloadedDifferentialFile.DifferentialFileName);
                        annotations.Add("finalBookmarkIssueTime", bookmarkIssueTimeInHnsFromJan1601.ToString());
                        RcmReprotectAgentMetrics.LogOperationFailed(Constants.FinalReplicationCycle, string.Empty, details.FailureReason, 0, new RcmReprotectAgentMetrics.OperationFailedAnnotationType(annotations.JsonSerialize<Dictionary<string, string>>()));

                        // Persists the failed result before setting the stop flag, so a new
                        // instance also stops through the constructor's Failed check, provided
                        // restricted mode and the bookmark id still match.
                        this.UpdateFinalReplicationCycleFailed(details);

                        this.IsApplyToBeStoppedInRestrictedMode = true;
                    }
                }
            }
        }

        private DifferentialApplyDetails GetDifferentialOrderingApplyDetails(
            IDifferentialFile diffToApply,
            IDifferentialFile previousDiff,
            ReprotectAgentDrainLogSettings drainLogSettings)
        {
            // Checks run in precedence order: session membership, repetition, ordering; only an
            // out-of-order differential is classified further into resync reasons, and the last
            // check can turn Apply into a resync.
            DifferentialApplyDetails result = new DifferentialApplyDetails();

            // A differential that ends before the sync session start is skipped before any
            // ordering comparison, so such files never lead to a resync here.
            if (!this.IsDiffFromCurrentResyncSession(diffToApply, drainLogSettings))
            {
                Logger.Instance.LogInfo(
                    CallInfo.Site(),
                    $"Encountered differential from previous sync session'{diffToApply.DifferentialFileName}'; " +
                    $"Last sync session details '{drainLogSettings}'");
                result.ApplyType = DifferentialApplyType.Skip;
            }
            else if (this.IsRepeatingDifferential(diffToApply, previousDiff))
            {
                Logger.Instance.LogInfo(
                    CallInfo.Site(),
                    $"Encountered repeating differential '{diffToApply.DifferentialFileName}'; " +
                    $"previous differential '{previousDiff.DifferentialFileName}'");
                // Same file name as the last one, ignoring a .gz suffix, is skipped rather than
                // applied again.
                result.ApplyType = DifferentialApplyType.Skip;
            }
            else if (!this.IsDiffInOrder(diffToApply, previousDiff, drainLogSettings))
            {
                // Order modes which could lead to encountering a wrong differential in a stream (implications of Out of Ordering)
                // 1. From the same disk 
                //    A. BBW (disk down and disk up) and disk down after a complete the write order is done.
                //    B. USN reset on the source machine (i.e. /CompareFC).
                //    C. Dirty replication cycle conditions like hardshutdown or agent service process crash. (Order State Add bookmarks to indicate discard)
                //    D. Dirty replication cycle conditions like hardshutdown or vsnap service process crash. No invalidation requirement because you reread the records from the beginning.
                //  2. From a different disk 
                //    A. Updates from multiple disks. There is no barrier between the disk, so there is no way to indicate to the other machine.
                if (this.IsCrashEventDiff(diffToApply, previousDiff))
                {
                    // Checked first because a zero predecessor triple after a known previous
                    // differential also fails the first-file and sequence rules, and this case
                    // gets the source-agent reason code.
                    Logger.Instance.LogInfo(
                        CallInfo.Site(),
                        $"Encountered differential post crash event'{diffToApply.DifferentialFileName}'.");
                    result.ApplyType = DifferentialApplyType.StopAndSetResyncRequired;
                    result.ResyncRequiredDetails = new ResyncRequiredDetails(ResyncReasonCode.ResyncRequiredBySourceAgent);
                }
                else if (this.IsDiffOutOfOrderDueToS2CommitFailure(diffToApply, previousDiff))
                {
                    // Same start as the previous differential but an earlier end; see
                    // IsDiffOutOfOrderDueToS2CommitFailure.
                    Logger.Instance.LogInfo(
                        CallInfo.Site(),
                        $"Encountered out of order differential due to S2 commit failure" +
                        $"'{diffToApply.DifferentialFileName}'; previous differential" +
                        $" '{previousDiff.DifferentialFileName}'");
                    result.ApplyType = DifferentialApplyType.StopAndSetResyncRequired;
                    result.ResyncRequiredDetails = new ResyncRequiredDetails(ResyncReasonCode.OutofOrderDifferrentialDueToS2CommitFailure);
                }
                else if (this.IsDiffPriorToPreviousDiff(diffToApply, previousDiff))
                {
                    // Ends before the previous differential without sharing its start.
                    Logger.Instance.LogInfo(
                        CallInfo.Site(),
                        $"Encountered differential: '{diffToApply.DifferentialFileName}' " +
                        $"prior to previous differential '{previousDiff.DifferentialFileName}'");
                    result.ApplyType = DifferentialApplyType.StopAndSetResyncRequired;
                    result.ResyncRequiredDetails = new ResyncRequiredDetails(ResyncReasonCode.DiffPriorToProcessedFile);
                }
                else
                {
                    // The remaining case is a gap: the differential does not chain to the previous
                    // one and is not earlier, reported as missing files; previousDiff can be null
                    // here when no first-file rule matched.
                    var prevFileName = previousDiff == null ? "NA" : previousDiff.DifferentialFileName;
                    Logger.Instance.LogInfo(
                        CallInfo.Site(),
                        $"Encountered a differential: '{diffToApply.DifferentialFileName}' which is out of order" +
                        $" with respect to previous differential: '{prevFileName}'");
                    result.ApplyType = DifferentialApplyType.StopAndSetResyncRequired;
                    result.ResyncRequiredDetails = new ResyncRequiredDetails(ResyncReasonCode.MissingDifferentialSyncFiles);
                }
            }
            else
            {
                result.ApplyType = DifferentialApplyType.Apply;
            }

            // Runs for every verdict: a differential whose end triple is not strictly after its
            // own predecessor triple turns Apply into a resync request, while any other verdict is
            // only logged.
            if (!this.IsDiffEndTimeGreaterThanStartTime(diffToApply))
            {
                if (result.ApplyType == DifferentialApplyType.Apply)
                {
                    var prevFileName = previousDiff == null ? "NA" : previousDiff.DifferentialFileName;
                    Logger.Instance.LogWarning(
                        CallInfo.Site(),
                        $"Caught potential DI issue! Encountered an improper differential: '{diffToApply.DifferentialFileName}'" +
                        $" which is in order with respect to previous differential: '{prevFileName}'.");
                    result.ApplyType = DifferentialApplyType.StopAndSetResyncRequired;
                    result.ResyncRequiredDetails = new ResyncRequiredDetails(ResyncReasonCode.ResyncRequiredBySourceAgent);
                }
                else
                {
                    Logger.Instance.LogWarning(
                        CallInfo.Site(),
                        $"Encountered an improper differential: '{diffToApply.DifferentialFileName}'. " +
                        $"Differential would not have been applied anyway. Details: '{result}'.");
                }
            }

            return result;
        }

        private bool IsDifferentialRecoverable(IDifferentialFile differentialFile, ReprotectAgentDrainLogSettings drainLogSettings)
        {
            // Decides whether bookmarks from this differential may be stored; any resync flag, the
            // quasi window, or write order mode M makes it false.
            bool isRecoverable = true;

            if (this.IsResyncRequired)
            {
                // Applied logs until sync session ends belong to incomplete world.
                isRecoverable = false;
            }
            else if (drainLogSettings.IsResyncRequired)
            {
                // Applied logs till sync session start sequence belong to incomplete world.
                isRecoverable = false;
            }
            else
            {
                if (this.isInQuasiState)
                {
                    ulong differentialPrevEndTime64 = differentialFile.PrevEndTime;
                    ulong differentalPrevEndTimeSequenceNumber = differentialFile.PrevEndTimeSequenceNumber;
                    ulong sessionEndTime64 = (ulong)drainLogSettings.SyncSessionEndTime;
                    ulong sessionEndSequenceId = (ulong)drainLogSettings.SyncSessionEndSequenceId;

                    // Still quasi while this differential's predecessor end is before the sync
                    // session end, compared by time then sequence. Example: session end (200, 7):
                    // predecessor end (200, 6) stays quasi, while (200, 7) leaves the window for
                    // good.
                    this.isInQuasiState = differentialPrevEndTime64 < sessionEndTime64
                        || (differentialPrevEndTime64 == sessionEndTime64 && differentalPrevEndTimeSequenceNumber < sessionEndSequenceId);

                    if (this.isInQuasiState)
                    {
                        // Applied logs till sync session end belong to incomplete world
                        isRecoverable = false;
                    }
                }

                // Tested only when nothing above already made the differential unrecoverable; the
                // Equals comparison is case-sensitive.
                if (isRecoverable && differentialFile.WriteOrderMode.Equals("M"))
                {
                    // Applied logs from multi-file volatile mode belong to incomplete world.
                    isRecoverable = false;
                }
            }

            return isRecoverable;
        }

        private bool IsRepeatingDifferential(IDifferentialFile diffToApply, IDifferentialFile previousDiff)
        {
            // Without a previous differential nothing can repeat.
            bool isRepeatingDifferential = false;
            if (previousDiff == null)
            {
                isRepeatingDifferential = false;
            }
            else
            {
                var prevDiffName = previousDiff.DifferentialFileName;
                // The .gz suffix is dropped from both names so a compressed and an uncompressed
                // copy of the same file count as a repeat. Example: 'x.dat.gz' after 'x.dat' is a
                // repeat.
                var previousDiffNameWithoutGzipExtension = prevDiffName.EndsWith(".gz")
                    ? prevDiffName.Substring(0, prevDiffName.Length - ".gz".Length)
                    : prevDiffName;

                var diffName = diffToApply.DifferentialFileName;
                var diffNameWithoutGzipExtension = diffName.EndsWith(".gz")
                    ? diffName.Substring(0, diffName.Length - ".gz".Length)
                    : diffName;

                // Ordinal, case-sensitive comparison of the trimmed names.
                isRepeatingDifferential = diffNameWithoutGzipExtension.Equals(previousDiffNameWithoutGzipExtension);
            }

            return isRepeatingDifferential;
        }

        private bool IsDiffInOrder(IDifferentialFile diffToApply, IDifferentialFile previousDiff, ReprotectAgentDrainLogSettings drainLogSettings)
        {
            // In order if any of three rules holds, tried in this order: first file of the
            // session, exact chaining to the previous differential, or a same-start differential
            // that ends at or after the previous one.
            return this.IsFirstDiffFile(diffToApply, previousDiff, drainLogSettings)
                || this.IsDiffSequential(diffToApply, previousDiff)
                || this.IsDiffInOrderDueToS2CommitFailure(diffToApply, previousDiff);
        }

        private bool IsFirstDiffFile(IDifferentialFile diffToApply, IDifferentialFile previousDiff, ReprotectAgentDrainLogSettings drainLogSettings)
        {
            bool result;

            // An all-zero predecessor triple marks a stream start; it is a valid first file only
            // when nothing has been applied yet, otherwise the caller catches it in
            // IsCrashEventDiff.
            if (diffToApply.PrevEndTime == 0 && diffToApply.PrevEndTimeSequenceNumber == 0 && diffToApply.PrevContinuationId == 0)
            {
                if (previousDiff == null)
                {
                    result = true;
                    Logger.Instance.LogInfo(CallInfo.Site(), $"Processing first file '{diffToApply.DifferentialFileName}' for the current session.");
                }
                else
                {
                    result = false;
                    Logger.Instance.LogInfo(CallInfo.Site(), $"Received a diff with previous end time equal to zero, but this is not the first file. Current diff: "
                        + diffToApply.DifferentialFileName + "; previous diff: " + previousDiff.DifferentialFileName);
                }
            }
            else if (this.IsFirstFileAfterLastResync(diffToApply, previousDiff, drainLogSettings))
            {
                result = true;
                Logger.Instance.LogInfo(CallInfo.Site(), $"Processing first file '{diffToApply.DifferentialFileName}' for the current resync session.");
            }
            else
            {
                result = false;
            }

            return result;
        }

        private bool IsFirstFileAfterLastResync(IDifferentialFile diffToApply, IDifferentialFile previousDiff, ReprotectAgentDrainLogSettings drainLogSettings)
        {
            // Casts the session start values to unsigned so they compare with the differential's
            // unsigned fields.
            var startTime = (ulong)drainLogSettings.SyncSessionStartTime;
            var startSequenceNumber = (ulong)drainLogSettings.SyncSessionStartSequenceId;

            // Some long running processes (especially MARS) queries this API when this API (which downloads SyncSessionStart*) is faulting.
            // To prevent that we will consider the first differential for processing.
            if (previousDiff == null && startTime == 0 && startSequenceNumber == 0)
            {
                // With no applied history and no session start, any differential is accepted as
                // first.
                Logger.Instance.LogWarning(CallInfo.Site(), $"Resync start time is zero; treating the current diff {diffToApply.DifferentialFileName} as the first file.");
                return true;
            }

            // A differential straddling the session start is first: its predecessor end is before
            // the start and its own end is at or after it, by time then sequence. Example: start
            // (100, 5), predecessor end (90, 3), end (110, 1) gives true; end (100, 4) gives
            // false. previousDiff is not consulted, and both predecessor fields must be non-zero.
            if ((diffToApply.PrevEndTime != 0) && (diffToApply.PrevEndTimeSequenceNumber != 0))
            {
                if (diffToApply.PrevEndTime < startTime ||
                    (diffToApply.PrevEndTime == startTime &&
                    diffToApply.PrevEndTimeSequenceNumber < startSequenceNumber))
                {
                    if ((diffToApply.EndTime > startTime) ||
                        (diffToApply.EndTime == startTime &&
                        diffToApply.EndTimeSequenceNumber >= startSequenceNumber))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool IsDiffSequential(IDifferentialFile diffToApply, IDifferentialFile previousDiff)
        {
            bool result;
            // Without a previous differential nothing can chain, so this logs an error and returns
            // false.
            if (previousDiff == null)
            {
                Logger.Instance.LogError(CallInfo.Site(), $"Diff file '{diffToApply.DifferentialFileName}' is not in sequence as information about previous diff is not available.");
                result = false;
            }
            else
            {
                // Exact chaining: the predecessor time, sequence and continuation recorded in this
                // differential must equal the previous differential's end time, end sequence and
                // continuation id.
                result = diffToApply.PrevEndTime == previousDiff.EndTime
                    && diffToApply.PrevEndTimeSequenceNumber == previousDiff.EndTimeSequenceNumber
                    && diffToApply.PrevContinuationId == previousDiff.ContinuationId;
            }

            return result;
        }

        private bool IsDiffEndTimeGreaterThanStartTime(IDifferentialFile diffToApply)
        {
            // Strict lexicographic comparison of (end time, end sequence, continuation id) against
            // (predecessor time, predecessor sequence, predecessor continuation id). Example:
            // equal times and sequences with continuation 3 over 2 gives true; all three equal
            // gives false.
            return ((diffToApply.EndTime > diffToApply.PrevEndTime)
                    || ((diffToApply.EndTime == diffToApply.PrevEndTime) && (diffToApply.EndTimeSequenceNumber > diffToApply.PrevEndTimeSequenceNumber))
                    || ((diffToApply.EndTime == diffToApply.PrevEndTime) && (diffToApply.EndTimeSequenceNumber == diffToApply.PrevEndTimeSequenceNumber) && (diffToApply.ContinuationId > diffToApply.PrevContinuationId)));
        }

        private bool IsDiffInOrderDueToS2CommitFailure(IDifferentialFile diffToApply, IDifferentialFile previousDiff)
        {
            bool result = false;
            if (previousDiff != null)
            {
                // Same start means equal predecessor time and sequence, and equal ContinuationId
                // values, not predecessor continuation ids.
                bool isPreviousDiffOfSameStart = previousDiff.PrevEndTime == diffToApply.PrevEndTime &&
                                             previousDiff.PrevEndTimeSequenceNumber == diffToApply.PrevEndTimeSequenceNumber &&
                                             previousDiff.ContinuationId == diffToApply.ContinuationId;
                // The previous end is at or below the current end, with a full tie allowed;
                // together with IsDiffOutOfOrderDueToS2CommitFailure this splits every same-start
                // pair into in order or out of order.
                bool isPreviousDiffOfLowerEnd = previousDiff.EndTime < diffToApply.EndTime ||
                                              (previousDiff.EndTime == diffToApply.EndTime &&
                                               previousDiff.EndTimeSequenceNumber < diffToApply.EndTimeSequenceNumber) ||
                                              (previousDiff.EndTime == diffToApply.EndTime &&
                                              previousDiff.EndTimeSequenceNumber == diffToApply.EndTimeSequenceNumber &&
                                              previousDiff.ContinuationId <= diffToApply.ContinuationId);

                result = isPreviousDiffOfSameStart && isPreviousDiffOfLowerEnd;
            }

            return result;
        }

        private bool IsCrashEventDiff(IDifferentialFile diffToApply, IDifferentialFile previousDiff)
        {
            return previousDiff != null &&
                diffToApply.PrevEndTime == 0 && diffToApply.PrevEndTimeSequenceNumber == 0 && diffToApply.PrevContinuationId == 0;
        }

        /// <summary>
        /// Method helps in checking if a differential is out of order due to S2 commit failure
        /// Entire expression checks:
        /// {[previous start time, previous start seq, previous continuation id] and
        /// ([previous end time, previous end seq, previous continuation id] >
        /// [current eend time, current end seq, current continuation id])
        /// </summary>
        /// <param name="diffToApply">current differential</param>
        /// <param name="previousDiff">last differential</param>
        /// <returns>if the differentiual is out of order due to s2commit failure</returns>
        private bool IsDiffOutOfOrderDueToS2CommitFailure(IDifferentialFile diffToApply, IDifferentialFile previousDiff)
        {
            bool result = false;
            // A null previous differential gives false, so the caller moves on to the
            // prior-to-previous check.
            if (previousDiff != null)
            {
                bool isPreviousDiffOfSameStart = previousDiff.PrevEndTime == diffToApply.PrevEndTime &&
                                             previousDiff.PrevEndTimeSequenceNumber == diffToApply.PrevEndTimeSequenceNumber &&
                                             previousDiff.ContinuationId == diffToApply.ContinuationId;
                bool isPreviousDiffOfHigherEnd = previousDiff.EndTime > diffToApply.EndTime ||
                                              (previousDiff.EndTime == diffToApply.EndTime &&
                                               previousDiff.EndTimeSequenceNumber > diffToApply.EndTimeSequenceNumber) ||
                                              (previousDiff.EndTime == diffToApply.EndTime &&
                                              previousDiff.EndTimeSequenceNumber == diffToApply.EndTimeSequenceNumber &&
                                              previousDiff.ContinuationId > diffToApply.ContinuationId);

                result = isPreviousDiffOfSameStart && isPreviousDiffOfHigherEnd;
            }

            return result;
        }

        /// <summary>
        /// Method checks if the diffToApply is less than the previous Diff
        /// Entire expression checks:
        /// [previous end time, previous end seq, previous continuation id] >
        /// [current end time, current end seq, current continuation id]
        /// </summary>
        /// <param name="diffToApply">current differential</param>
        /// <param name="previousDiff">last differential</param>
        /// <returns>if the differential is prior to the previous differential</returns>
        private bool IsDiffPriorToPreviousDiff(IDifferentialFile diffToApply, IDifferentialFile previousDiff)
        {
            bool result = false;
            // A null previous differential gives false, leaving the missing-files reason in the
            // caller.
            if (previousDiff != null)
            {
                result = (previousDiff.EndTime > diffToApply.EndTime ||
                                              (previousDiff.EndTime == diffToApply.EndTime &&
                                               previousDiff.EndTimeSequenceNumber > diffToApply.EndTimeSequenceNumber) ||
                                              (previousDiff.EndTime == diffToApply.EndTime &&
                                              previousDiff.EndTimeSequenceNumber == diffToApply.EndTimeSequenceNumber &&
                                              previousDiff.ContinuationId > diffToApply.ContinuationId));
            }

            return result;
        }

        private bool IsDiffFromCurrentResyncSession(IDifferentialFile diffToApply, ReprotectAgentDrainLogSettings drainLogSettings)
        {
            bool result = true;

            var endTime = diffToApply.EndTime;
            var endTimeSequenceNumber = diffToApply.EndTimeSequenceNumber;
            var syncStartTime = (ulong)drainLogSettings.SyncSessionStartTime;
            var syncStartSequenceNumber = (ulong)drainLogSettings.SyncSessionStartSequenceId;

            // We won't check for continuationId, because
            // * If differential is contained completely in
            //   previous sync session then ignore it
            // * But if differential overlaps, then don't
            //   ignore it
            if (endTime < syncStartTime ||
                (endTime == syncStartTime && endTimeSequenceNumber < syncStartSequenceNumber))
            {
                // Example: session start (100, 5): an end of (99, any) or (100, 4) is skipped,
                // while (100, 5) is kept; a zero session start skips nothing.
                result = false;
                Logger.Instance.LogInfo(CallInfo.Site(), "[Source machine : " + this.SourceMachineId + "; Disk : " + this.SourceDiskId + "] " +
                    $"Ignoring differential file '{diffToApply.DifferentialFileName}' as it bears timestamp which is less " +
                    $"than resync start time " +
                    $"(TS: {syncStartTime}; " +
                    $"Seq: {syncStartSequenceNumber}).");
            }

            return result;
        }

        private bool TryGetResyncRequiredDetailsOnDisk(out AzureToOnPremSetResyncRequiredInput resyncRequiredDetails)
        {
            resyncRequiredDetails = null;
            bool result = false;

            // A missing file returns false with null; a read or parse failure is logged and also
            // returns false, so callers fall back to defaults.
            if (File.Exists(this.ResyncRequiredFilePath))
            {
                try
                {
                    var contents = File.ReadAllText(this.ResyncRequiredFilePath);
                    resyncRequiredDetails = contents.JsonDeserialize<AzureToOnPremSetResyncRequiredInput>(true);
                    result = true;
                }
                catch (Exception exception)
                {
                    Logger.Instance.LogException(
                        CallInfo.Site(),
                        exception,
                        $"Resync required details is in improper format at the expected file location '{this.ResyncRequiredFilePath}'.");
                }
            }

            return result;
        }

        private void PersistResyncRequiredHistory(AzureToOnPremSetResyncRequiredInput input)
        {
            // The history file sits beside the resync file, its name being the resync file path
            // with the suffix appended directly.
            string path = this.ResyncRequiredFilePath + "history.log";
            string reason = input.JsonSerialize<AzureToOnPremSetResyncRequiredInput>();
            StreamWriter writer = null;
            try
            {
                // Creates the file on first use and appends afterwards, one timestamped JSON entry
                // per resync.
                if (!File.Exists(path))
                {
                    writer = File.CreateText(path);
                }
                else
                {
                    writer = File.AppendText(path);
                }

                writer.WriteLine(string.Format("{0}    Reason:\n'{1}'.", DateTime.UtcNow, reason));
            }
            catch (Exception exception)
            {
                // Failures are only logged, so a history problem never blocks recording the resync
                // itself.
                Logger.Instance.LogException(
                    CallInfo.Site(),
                    exception,
                    "Error occured while storing resync required history. Reason for Resync: " + reason + ".");
            }
            finally
            {
                if (writer != null)
                {
                    // Closing in finally releases the handle even when the write throws.
                    writer.Close();
                }
            }
        }

        private ReplicationAppliedLogsStatus GetAppliedLogsStatus()
        {
            ReplicationAppliedLogsStatus status = null;
            string path = ReplicationStatePathUtils.GetAppliedInfoFilePath(this.SourceMachineId, this.SourceDiskId, this.ReplicationStateRootFolderPath, this.ReplicationProperties.ReplicationStateSubFolderPath);

            // A missing file and unparsable contents both return null; the caller then treats the
            // disk as having no applied history.
            if (File.Exists(path))
            {
                try
                {
                    var appliedLogsFileContent = File.ReadAllText(path);
                    status = appliedLogsFileContent.JsonDeserialize<ReplicationAppliedLogsStatus>(throwOnError: true);
                }
                catch (Exception exception)
                {
                    Logger.Instance.LogException(
                        CallInfo.Site(),
                        exception,
                        $"The applied logs info is in improper format at the expected file location '{path}'.");
                }
            }

            return status;
        }

        private IDifferentialFile GetLastAppliedDifferential(ReplicationAppliedLogsStatus appliedLogsStatus)
        {
            IDifferentialFile previousDiff = null;

            if (appliedLogsStatus != null)
            {
                try
                {
                    // Rebuilt from the stored file name alone; any exception leaves null, so the
                    // next differential is judged as if none had been applied.
                    previousDiff = new DifferentialFile(new OrderingChecksLogFile(appliedLogsStatus.LastAppliedLogFileName), Logger.Instance);
                }
                catch (Exception exception)
                {
                    Logger.Instance.LogException(
                        CallInfo.Site(),
                        exception,
                        "The last applied differential info is in improper format.");
                }
            }

            return previousDiff;
        }

        private bool ContainsBookmarkOfSpecifiedType(ParsedDifferentialMetadata differentialMetadata, StreamRecordTags bookmarkType, out BookmarkDetails bookmarkDetails)
        {
            bool contains = false;
            bookmarkDetails = null;

            // Only the first bookmark with the matching tag is used.
            SvdBookmark bookmarkOfSpecifiedType = differentialMetadata.BookMarks.FirstOrDefault(b => b.TagType == (ushort)bookmarkType);
            if (bookmarkOfSpecifiedType != null)
            {
                contains = true;
                // Only the id comes from the bookmark record; the sequence and time are taken from
                // the differential's first change.
                bookmarkDetails = new BookmarkDetails
                {
                    Id = bookmarkOfSpecifiedType.TagGuid,
                    SequenceNumber = differentialMetadata.TimeStampFirstChange.SequenceNumber,
                    TimeInHundNanoSecondsFromJan1601 = differentialMetadata.TimeStampFirstChange.TimeInHundNanoSecondsFromJan1601
                };
            }

            return contains;
        }

        private AzureToOnPremSetResyncRequiredInput CreateSetResyncRequiredInput(string replicationContext, ReprotectAgentDrainLogSettings drainLogSettings, ResyncRequiredDetails resyncRequiredDetails)
        {
            // Detection time is stamped at creation, so each call gives a new time even for the
            // same details.
            return new AzureToOnPremSetResyncRequiredInput()
            {
                ReplicationContext = replicationContext,
                ReplicationPairId = drainLogSettings.ReplicationPairId,
                ReplicationSessionId = drainLogSettings.ReplicationSessionId,
                IsUserActionRequired = resyncRequiredDetails.IsUserActionRequired,
                ErrorCode = resyncRequiredDetails.ErrorCode,
                DetectionTimeUtc = DateTime.UtcNow,
                MessageParams = resyncRequiredDetails.MessageParams
            };
        }

        private void PersistResyncRequiredOnDisk(AzureToOnPremSetResyncRequiredInput resyncRequiredDetails)
        {
            // File first, then history, then in-memory flags: if the write throws, neither the
            // history nor the flags change.
            CommonUtils.AtomicFileOverwrite(resyncRequiredDetails.JsonSerialize<AzureToOnPremSetResyncRequiredInput>(), this.ResyncRequiredFilePath);
            this.PersistResyncRequiredHistory(resyncRequiredDetails);
            // Setting the flag here makes IsDifferentialRecoverable return false for every later
            // update in this instance.
            this.isResyncRequired = true;
            this.isUserActionRequired = resyncRequiredDetails.IsUserActionRequired;
        }

        private bool IsRpoLagBeyondPermissibleLimits(DateTime syncSessionStartTime, double rpoInMinutes)
        {
            var result = false;

            var tunables = this.ReplicationStateManagerTunables;
            var timeElapsedSinceLastSync = DateTime.UtcNow.Subtract(syncSessionStartTime);

            // No verdict until more than the tunable minimum time has passed since the session
            // start; after that the allowed lag is a percentage of the elapsed time. Example: 600
            // minutes elapsed at 10 percent allows 60 minutes, so an RPO of 75 is beyond the
            // limit.
            if (timeElapsedSinceLastSync > tunables.MinElapsedTimeSinceLastSyncToCheckForLag)
            {
                var maxLag = tunables.MaxRpoLagPercentageSinceLastResync / 100.0 * timeElapsedSinceLastSync.TotalMinutes;
                result = rpoInMinutes > maxLag;
            }

            // The log entry and lag metric are emitted only when the limit is exceeded.
            if (result)
            {
                Logger.Instance.LogError(
                    CallInfo.Site(),
                    $"Replication for source Machine {this.SourceMachineId}" +
                    $", source disk '{this.SourceDiskId}' is progressing slow and delayed beyond" +
                    $" permissible limits. Current RPO is {rpoInMinutes} minutes. " +
                    $"Time elapsed since last sync is {timeElapsedSinceLastSync.TotalMinutes} minutes." +
                    $"Max permissible lag percentage is {tunables.MaxRpoLagPercentageSinceLastResync}." +
                    $"A resynchronization is required.");

                RcmReprotectAgentMetrics.LogRpoLagDetected(new RcmReprotectAgentMetrics.RpoLagDetectedAnnotationType(
                    new RpoLagDetails
                    {
                        RpoInMinutes = rpoInMinutes,
                        TimeElapsedInMinutesSinceLastSync = timeElapsedSinceLastSync.TotalMinutes,
                        MaxPermissibleRpoLagPercentage = tunables.MaxRpoLagPercentageSinceLastResync
                    }.JsonSerialize()));
            }

            return result;
        }
    }
}
