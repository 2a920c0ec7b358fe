using Newtonsoft.Json;

namespace RcmContract
{
    /// <summary>
    /// OnPremToAzureSourceAgentNoDataTransferSyncSettings
    /// </summary>
    public class OnPremToAzureSourceAgentNoDataTransferSyncSettings
    {
        /// <summary>
        /// constructor
        /// </summary>
        public OnPremToAzureSourceAgentNoDataTransferSyncSettings()
        {
        }

        /// <summary>
        /// Internal ID of replication pair.
        /// </summary>
        public string ReplicationPairId { get; set; }

        /// <summary>
        /// Replication session Id
        /// </summary>
        public string ReplicationSessionId { get; set; }

        /// <summary>
        /// Resync progress type
        /// </summary>
        public string ResyncProgressType { get; set; }

        /// <summary>
        /// Resync copy initiated time ticks. This is indicative of time when resync is scheduled from control pane to replication infra.
        /// </summary>
        public long ResyncCopyInitiatedTimeTicks { get; set; }

        /// <summary>
        /// Log folder
        /// </summary>
        public string LogFolder { get; set; }

        /// <summary>
        /// Latest replication cycle bookmark time.
        /// The latest replication cycle bookmark from source agent.
        /// This corresponds to last bookmark time when event "RcmCbtInitialReplicationCompletion" is reported by dataplane for this replication pair.
        /// </summary>
        public long LatestReplicationCycleBookmarkTime { get; set; }

        /// <summary>
        /// Latest replication cycle bookmark sequence id.
        /// The latest replication cycle bookmark from source agent.
        /// This corresponds to last bookmark sequence id when event "RcmCbtInitialReplicationCompletion" is reported by dataplane for this replication pair.
        /// </summary>
        public long LatestReplicationCycleBookmarkSequenceId { get; set; }
        
        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            // Safe string form for logs. The bookmark time and sequence id are logged as raw
            // longs, and the resync ticks stay as ticks rather than a formatted time.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
