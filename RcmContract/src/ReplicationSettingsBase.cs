using System.Collections.Generic;
using System.Linq;

namespace RcmContract
{
    /// <summary>
    /// Settings shared by replication kinds; all collections start empty and never null by default.
    /// </summary>
    public abstract class ReplicationSettingsBase
    {
        public ReplicationSettingsBase()
        {
            this.RcmJobs = new List<RcmJob>();
            this.RcmProtectionPairActions = new List<RcmProtectionPairAction>();
            this.RcmReplicationPairActions = new List<RcmReplicationPairAction>();
            this.ReplicationPairMessageContexts = new Dictionary<string, string>();
            this.ReplicationPairsProperties = new Dictionary<string, ReplicationProperties>();
            this.ProtectedDiskIds = new List<string>();
            // Starts false, so an agent treats a new machine as not yet through the initial round.
            this.IsInitialReplicationComplete = false;
            // Starts as an empty string to match the service, which sends an empty value outside
            // debugging.
            this.MiscDebuggingInfo = string.Empty;
        }

        public List<RcmJob> RcmJobs
        {
            get;
            set;
        }

        public List<RcmProtectionPairAction> RcmProtectionPairActions
        {
            get;
            set;
        }

        public List<RcmReplicationPairAction> RcmReplicationPairActions
        {
            get;
            set;
        }

        /// <summary>
        /// Contains CX agent's alert monitoring messages settings.
        /// </summary>
        public MonitoringMsgSettings VmMonitoringMsgSettings
        {
            get;
            set;
        }

        /// <summary>
        /// Message context that needs to be stamped on the tracing activities from the CX side.
        /// Example: RcmSourceCertificateExpired alert raised from source machine's CX agent.
        /// </summary>
        public string ProtectionPairContext
        {
            get;
            set;
        }

        /// <summary>
        /// Message context that needs to be stamped on the tracing activities from the CX side.
        /// </summary>
        public Dictionary<string, string> ReplicationPairMessageContexts
        {
            get;
            set;
        }

        /// <summary>
        /// Replication properties for each replication pair.
        /// </summary>
        public Dictionary<string, ReplicationProperties> ReplicationPairsProperties
        {
            get;
            set;
        }

        /// <summary>
        /// Unique disk Ids used to communicate the protected managed disks for the source machine from RCM to Agent.
        /// After first modify settings request,service will fill this property with guids of all of the managed disks which has
        /// a corresponding RCM data disk pair,that are about to be allowed to replicate
        /// On any subsequent modify setttings request for the source machine, a delta in the managed disk set will be communicated in below format
        /// Newly added managed disks will be communicated with plus-sign.
        /// Deleted disks will be communicated with minus-sign.
        /// Example for newly added managed disk +<guid>  
        /// To delete managed disk -<guid>
        /// This property along with Instance Id can be used by agent to compute the path to individual managed disk that gets passed down to dra.
        /// </summary>
        public List<string> ProtectedDiskIds
        {
            get;
            set;
        }

        /// <summary>
        /// Represents state of initial replication.
        /// 
        /// Since RCM only sends unique protection pair actions and not duplicate ones. CX agent, 
        /// upon restart, needs to know who will be sending the Azure protection pairs thta it will be 
        /// solely responsible for processing - CX agent or RCM.
        /// 
        /// Therefore, this flags informs CX agent if protected machine has gone through initial round
        /// of settings sync - validated, setup protection, awaited for tunnels, etc. 
        /// It indicates compeletion of initial steps handled by CX agent.
        /// 
        /// It serves the purpose where CX agent's state is destroyed or reverted back and forth with service
        /// returning deletion pair actions as unique set.
        /// </summary>
        public bool IsInitialReplicationComplete
        {
            get;
            set;
        }

        /// <summary>
        /// A free bucket to store information passed from service durng debugging.
        /// Useful for debugging where service is unable to return anything 
        /// to the consumer of ReplicationSettings.Otherwise, this property will only 
        /// be sent back as an empty string.
        /// </summary>
        public string MiscDebuggingInfo
        {
            get;
            set;
        }

        public abstract override string ToString();

        /// <summary>
        /// Equals operator.
        /// </summary>
        /// <param name="obj">Object to compare against.</param>
        /// <returns>True or false.</returns>
        public override bool Equals(object obj)
        {
            ReplicationSettingsBase other = obj as ReplicationSettingsBase;
            if (other == null)
            {
                return false;
            }

            // Monitoring settings are compared by value through MonitoringMsgSettings.Equals.
            if (object.Equals(other.VmMonitoringMsgSettings, this.VmMonitoringMsgSettings) &&
                other.RcmJobs.Count == this.RcmJobs.Count &&
                other.RcmProtectionPairActions.Count == this.RcmProtectionPairActions.Count &&
                other.RcmReplicationPairActions.Count == this.RcmReplicationPairActions.Count
                )
            {
                // Only the jobs are compared item by item, sorted by Id so order does not matter;
                // pair actions are compared by count.
                return other.RcmJobs.OrderBy(j => j.Id).SequenceEqual(this.RcmJobs.OrderBy(j => j.Id));
            }

            return false;
        }

        /// <summary>
        /// GetHashCode.
        /// </summary>
        /// <returns>Hash code.</returns>
        public override int GetHashCode()
        {
            // Hashes monitoring settings through the redacted ToString plus the three list counts.
            return string.Join("_", this.VmMonitoringMsgSettings?.ToString(), this.RcmJobs.Count, this.RcmReplicationPairActions.Count, this.RcmProtectionPairActions.Count).GetHashCode();            
        }
    }
}
