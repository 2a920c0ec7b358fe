using Newtonsoft.Json;

namespace RcmContract
{
    /// <summary>
    /// Settings used by source agent for drain logs request in process server based resync or no data transfer based resync.
    /// </summary>
    public class OnPremToAzureSourceAgentProcessServerBasedDrainLogsSettings
    {
        /// <summary>
        /// Internal ID of replication pair.
        /// </summary>
        public string ReplicationPairId { get; set; }

        /// <summary>
        /// Replication session Id
        /// </summary>
        public string ReplicationSessionId { get; set; }

        /// <summary>
        /// Log folder
        /// </summary>
        public string LogFolder { get; set; }

        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            // String form for logs goes through RcmSafeToString, like the other sync settings
            // types.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
