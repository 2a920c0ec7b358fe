namespace RcmContract
{
    /// <summary>
    /// Describes constants for replicated disk health issues.
    /// </summary>
    public enum ReplicationPairHealthIssueCode
    {
        /// <summary>
        /// Initial replication is delayed.
        /// </summary>
        InitialReplicationProgressDelayed,

        /// <summary>
        /// Manual resync is delayed.
        /// </summary>
        ManualResyncProgressDelayed,
        
        /// <summary>
        /// Auto resync is delayed.
        /// </summary>
        AutoResyncProgressDelayed,
        
        /// <summary>
        /// A resync operation is currently in progress.
        /// </summary>
        AutoResyncInProgress,
        
        /// <summary>
        /// A manual resync operation is currently in progress.
        /// </summary>
        ManualResyncInProgress,
        
        /// <summary>
        /// A resync operation is required to keep data consistent between the source and target pairs.
        /// </summary>
        ResyncRequired,

        /// <summary>
        /// A resync operation is required to keep data consistent between the source and target pairs. 
        /// However the resync cannot be queued to upload the tracked data as the log storage account -
        /// an intermediary between the source and target for secure upload of the replicated data - 
        /// has been deleted. The source disk should be disaboled and the pair re-enabled.
        /// </summary>
        ResyncRequiredLogStorageAccountNotFound
    }
}
