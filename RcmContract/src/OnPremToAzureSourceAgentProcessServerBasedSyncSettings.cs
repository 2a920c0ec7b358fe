using Newtonsoft.Json;

namespace RcmContract
{
    /// <summary>
    /// Settings used by source agent for process server based initial replication or resync
    /// </summary>
    public class OnPremToAzureSourceAgentProcessServerBasedSyncSettings
    {
        /// <summary>
        /// constructor
        /// </summary>
        public OnPremToAzureSourceAgentProcessServerBasedSyncSettings()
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
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            // Logged through RcmSafeToString; this type differs from the no-data-transfer settings
            // only by lacking the two latest replication cycle bookmark fields.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
