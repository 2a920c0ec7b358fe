namespace RcmReprotectAgent.Service
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ChangeLogApplier.Applier.Contract;
    using ChangeLogApplier.Enumerator.Contract;
    using RcmContract;

    /// <summary>
    /// Possible outcomes of GetDifferentialApplyDetails for one differential. Skip passes over the
    /// batch and Apply writes it. Stop halts the apply process, and StopAndSetResyncRequired also
    /// moves the pair into resync, which requires a full resync.
    /// </summary>
    public enum DifferentialApplyType
    {
        Skip,
        Apply,
        Stop,
        StopAndSetResyncRequired
    }

    /// <summary>
    /// Keys for settings that the agent reads by name, so renaming a member changes the key that is
    /// looked up.
    /// </summary>
    public enum DataProtectionSyncRcmProperties
    {
        LocalPreferencesFilePath,
        ServiceInstallPath
    }

    /// <summary>
    /// Decides for each differential whether to apply it, skip it or stop, and keeps the
    /// resync-required state and the last-applied checkpoint. It keeps the resync-required state in
    /// memory and can also write it to disk or read it back from the file.
    /// </summary>
    public interface IReplicationStateManager
    {
        /// <summary>
        /// Whether user action is needed to resolve the protection issue.
        /// </summary>
        bool IsUserActionRequired { get; }

        /// <summary>
        /// Whether resync is required.
        /// </summary>
        bool IsResyncRequired { get; }

        /// <summary>
        /// Whether the apply is to be stopped because target is in test failover mode.
        /// </summary>
        bool IsApplyToBeStoppedInRestrictedMode { get; }

        /// <summary>
        /// Validates whether differentials are in order
        /// Since, data is stored in chronological order in the blob, differentials are expected to be in chronological order while ArrayList
        /// is generated to iterate them. With scalability bug, there are chances that out-of-order data is streamed to customer blob. We block apply 
        /// to target volumes if identify that differentials are out-of-order.
        /// </summary>
        void ValidateDifferentialsAreInOrder(List<IDifferentialFile> differentials, ReprotectAgentDrainLogSettings drainLogSettings);

        /// <summary>
        /// Updates replication state to resync required if not already in that state.
        /// </summary>
        void SetResyncRequired(string replicationContext, ReprotectAgentDrainLogSettings drainLogSettings, ResyncRequiredDetails resyncRequiredDetails);

        /// <summary>
        /// Updates resync required state from the file.
        /// </summary>
        /// <param name="replicationContext"></param>
        /// <param name="drainLogSettings"></param>
        void SetResyncRequiredFromFile(string replicationContext, ReprotectAgentDrainLogSettings drainLogSettings);

        /// <summary>
        /// Persists resync required state on disk.
        /// </summary>
        /// <param name="replicationContext">Replication protection pair unique context</param>
        /// <param name="drainLogSettings">Drain log settings</param>
        void PersistResyncRequiredOnDisk(string replicationContext, ReprotectAgentDrainLogSettings drainLogSettings);

        /// <summary>
        /// Gets whether the differential is to be applied, skipped or needs to halt apply process.
        /// </summary>
        /// <param name="differentialFile">differential file paired with settings on Azure</param>
        /// <param name="drainLogSettings">Drain log settings</param>
        /// <returns>true if differential is to be applied; otherwise false</returns>
        DifferentialApplyDetails GetDifferentialApplyDetails(IReadyToApplyDifferentialFile differentialFile, ReprotectAgentDrainLogSettings drainLogSettings);

        /// <summary>
        /// Updates the last applied differential info as a checkpoint to detect the duplicate differentials in the future
        /// </summary>
        /// <param name="targetDeviceName">Target device name</param>
        /// <param name="differentialFile">Differential file paired with settings on Azure</param>
        /// <param name="drainLogSettings">Drain log settings</param>
        void UpdateLastAppliedDifferentialInfo(string targetDeviceName, IReadyToApplyDifferentialFile differentialFile, ReprotectAgentDrainLogSettings drainLogSettings);

        /// <summary>
        /// Updates whether the final replication cycle failed
        /// </summary>
        /// <param name="finalReplicationDetails">Final replication details</param>
        void UpdateFinalReplicationCycleFailed(AzureToOnPremFinalReplicationApplyDetails finalReplicationDetails);
    }

    /// <summary>
    /// Thresholds for forcing a resync because of RPO lag. IsResyncDuetoRpoLagEnabled turns this
    /// check on or off, and MaxRpoLagPercentageSinceLastResync is a whole-number percentage.
    /// </summary>
    public interface IReplicationStateManagerTunables
    {
        TimeSpan RpoThresholdRequiringResync { get; }

        TimeSpan MinElapsedTimeSinceLastSyncToCheckForLag { get; }

        int MaxRpoLagPercentageSinceLastResync { get; }

        bool IsResyncDuetoRpoLagEnabled { get; }
    }

    /// <summary>
    /// The warning threshold is expected to be lower than the critical threshold so that RPO health
    /// escalates from warning to critical.
    /// </summary>
    public interface IReportVmHealthActionHandlerTunables
    {
        /// <summary>
        /// Gets threshold beyond which rpo will be considered as warning.
        /// </summary>
        TimeSpan RpoWarningThreshold { get; }

        /// <summary>
        /// Gets threshold beyond which rpo will be considered as critical.
        /// </summary>
        TimeSpan RpoCriticalThreshold { get; }
    }

    /// <summary>
    /// Limits for the drain pipeline, which has download, parse, apply and delete stages. Each
    /// MaxConcurrent value caps parallel work in a stage, and each MaxQueueLength value bounds the
    /// items waiting for that stage. The applier has only a queue length and no concurrency
    /// setting.
    /// </summary>
    public interface IDrainActionHandlerTunables
    {
        /// <summary>
        /// This is unsigned, unlike the other limits, so it can never be negative.
        /// </summary>
        uint MaxDiferentialFilesToEnumerate { get; }

        int MaxConcurrentDownloads { get; }

        int MaxQueueLengthForDifferentialDownloader { get; }

        int MaxConcurrentFilesToParse { get; }

        int MaxQueueLengthForDifferentialParser { get; }

        int MaxQueueLengthForDifferentialApplier { get; }

        int MaxConcurrentDeletes { get; }

        int MaxQueueLengthForDifferentialDeleter { get; }
    }
}
