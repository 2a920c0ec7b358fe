using RcmContract;
using System.Collections.Generic;
namespace RcmReprotectAgent.Service
{
    /// <summary>
    /// Holds the machines to leave out of reprotection; its setter can still replace the list with
    /// null.
    /// </summary>
    public class ExclusionList
    {
        public ExclusionList()
        {
            // The list starts empty rather than null, so callers can add or enumerate ids on a new
            // instance without a null check; an empty list excludes no machine.
            MachineIdsToExclude = new List<string>();
        }

        /// <summary>
        /// Gets or sets the machine ids of the VMs to be excluded from reprotection.
        /// </summary>
        public List<string> MachineIdsToExclude { get; set; }
    }

    /// <summary>
    /// Specifies the service instructions for specific devices.
    /// </summary>
    public class DifferentialApplyDetails
    {
        /// <summary>
        /// Gets or sets the type of apply required in order to proceed with recovery.
        /// </summary>
        public DifferentialApplyType ApplyType { get; set; }

        /// <summary>
        /// Gets or sets data regarding source agent and target agent returned by SPs for
        /// 'ResyncRequired'= true
        /// </summary>
        public ResyncRequiredDetails ResyncRequiredDetails { get; set; }

        /// <summary>
        /// Returns a safe string of the view of the object.
        /// </summary>
        /// <returns>as string</returns>
        public override string ToString()
        {
            // Formats the apply instructions through RcmSafeToString so they can be written to
            // logs like the other status types.
            return this.RcmSafeToString();
        }
    }

    /// <summary>
    /// Per-device status of applied replication logs; the two bookmark properties hold the second
    /// last applied bookmark of each consistency kind, not the latest.
    /// </summary>
    public class ReplicationAppliedLogsStatus
    {
        /// <summary>
        /// Gets or sets Cache Device name
        /// </summary>
        public string TargetDeviceName { get; set; }

        /// <summary>
        /// Gets or sets Last Applied Change Filename.
        /// </summary>
        public string LastAppliedLogFileName { get; set; }

        /// <summary>
        /// Gets or sets Last Applied Change Timestamp.
        /// </summary>
        public ulong LastAppliedChangeTimeStamp { get; set; }

        /// <summary>
        /// Gets or sets Current replica RPO in minutes.
        /// </summary>
        public double RpoInMinutes { get; set; }

        /// <summary>
        /// Gets or sets second last applied application-consistent bookmark.
        /// </summary>
        public BookmarkDetails AppConsistentBookmarkDetails { get; set; }

        /// <summary>
        /// Gets or sets second last applied crash-consistent bookmark details.
        /// </summary>
        public BookmarkDetails CrashConsistentBookmarkDetails { get; set; }

        /// <summary>
        /// Gets or sets Azure to on-prem final replication cycle details
        /// </summary>
        public AzureToOnPremFinalReplicationApplyDetails FinalReplicationCycleDetails { get; set; }

        /// <summary>
        /// Returns a safe string of the view of the object.
        /// </summary>
        /// <returns>as string</returns>
        public override string ToString()
        {
            // Logs this status through RcmSafeToString, which also covers the nested bookmark and
            // final cycle objects held here.
            return this.RcmSafeToString();
        }
    }

    /// <summary>
    /// Class which holds the details of a bookmark.
    /// </summary>
    public class BookmarkDetails
    {
        /// <summary>
        /// Gets or sets the id info of the bookmark which can be disk umber or device id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the event timestamp in 100-nanosec since Jan 1 1601
        /// </summary>
        public ulong TimeInHundNanoSecondsFromJan1601 { get; set; }

        /// <summary>
        /// Gets or sets the Bookmark log sequence number.
        /// </summary>
        public ulong SequenceNumber { get; set; }

        /// <summary>
        /// Returns a safe string of the view of the object.
        /// </summary>
        /// <returns>as string</returns>
        public override string ToString()
        {
            // ToString goes through the RcmSafeToString extension from RcmContract, not the
            // default type name, so logging a bookmark shows its fields without each caller
            // formatting them.
            return this.RcmSafeToString();
        }
    }
}
