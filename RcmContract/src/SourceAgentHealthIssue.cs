using System.Collections.Generic;

namespace RcmContract
{
    /// <summary>
    /// OnPremToAzureSourceAgentDiskHealthMsg
    /// </summary>
    public class OnPremToAzureSourceAgentDiskHealthMsg
    {
        /// <summary>
        /// OnPremToAzureSourceAgentDiskHealthMsg
        /// </summary>
        public OnPremToAzureSourceAgentDiskHealthMsg()
        {
            // Starts with an empty list so callers can add issues without a null check; a
            // deserialized payload can still set it to null.
            this.HealthIssues = new List<HealthIssue>();
        }

        /// <summary>
        /// ReplicationPairContext
        /// </summary>
        public string ReplicationPairContext { get; set; }

        /// <summary>
        /// DataPendingAtSourceAgentInMB
        /// </summary>
        public double DataPendingAtSourceAgentInMB { get; set; }

        /// <summary>
        /// HealthIssues
        /// </summary>
        public List<HealthIssue> HealthIssues { get; set; }

        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            // Safe string form; the nested health issues are logged with the disk message.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// OnPremToAzureSourceAgentVmHealthMsg
    /// </summary>
    public class OnPremToAzureSourceAgentVmHealthMsg
    {
        /// <summary>
        /// OnPremToAzureSourceAgentVmHealthMsg
        /// </summary>
        public OnPremToAzureSourceAgentVmHealthMsg()
        {
            // Both lists start empty so a VM message with no issues and no disks serializes as
            // empty lists rather than null.
            this.HealthIssues = new List<HealthIssue>();
            this.DiskHealthDetails = new List<OnPremToAzureSourceAgentDiskHealthMsg>();
        }

        /// <summary>
        /// HealthIssues
        /// </summary>
        public List<HealthIssue> HealthIssues { get; set; }

        /// <summary>
        /// Disk health details
        /// </summary>
        public List<OnPremToAzureSourceAgentDiskHealthMsg> DiskHealthDetails { get; set; }

        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            // Safe string form; disk health details nested inside are logged through the same
            // path.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
