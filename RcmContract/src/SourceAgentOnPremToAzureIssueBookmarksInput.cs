using System.Collections.Generic;
using Newtonsoft.Json;

namespace RcmContract
{
    /// <summary>
    /// Consistency recovery points related input needed for application consistent snapshot
    /// </summary>
    public class SourceAgentOnPremToAzureIssueBookmarksInput
    {
        /// <summary>
        /// constructor
        /// </summary>
        public SourceAgentOnPremToAzureIssueBookmarksInput()
        {
        }

        /// <summary>
        /// A collection of VMs for which consistency information needs to be entered consistently i.e. all VMs would have same bookmark time
        /// </summary>
        public List<OnPremToAzureMultiVmConsistencyParticipatingNode> MultiVmConsistencyParticipatingNodes { get; set; }

        /// <summary>
        /// The VM/machine which is the coordinator.
        /// Stays same in all the issue consistent tag calls for the collection of VMs.
        /// </summary>
        public string CoordinatorMachine { get; set; }

        /// <summary>
        /// The application consistent snapshots would be taken at total of (Consistency Interval Input + minimum app consistency interval supported)
        /// </summary>
        public long AppConsistencyInterval { get; set; }

        /// <summary>
        /// The crash consistent snapshots would be taken at total of (Consistency Interval Input + minimum crash consistency interval supported)
        /// </summary>
        public long CrashConsistencyInterval { get; set; }

        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            // Logged through RcmSafeToString; the participant list, coordinator and both intervals
            // all appear in the output, so every node in the group is logged with the request.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
