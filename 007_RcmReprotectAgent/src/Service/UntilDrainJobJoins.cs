// TEMPORARY, for the branch of the sync and VM health jobs only: copies of the three types that
// ReportVmHealthActionHandler needs from ServiceContracts.cs (IReportVmHealthActionHandlerTunables)
// and DataTypes.cs (ReplicationAppliedLogsStatus, BookmarkDetails). Those files need the drain
// job's classes (ChangeLogApplier, Storage) to build; once they are built, delete this file.
namespace RcmReprotectAgent.Service
{
    using System;
    using RcmContract;

    public interface IReportVmHealthActionHandlerTunables
    {
        TimeSpan RpoWarningThreshold { get; }

        TimeSpan RpoCriticalThreshold { get; }
    }

    public class ReplicationAppliedLogsStatus
    {
        public string TargetDeviceName { get; set; }

        public string LastAppliedLogFileName { get; set; }

        public ulong LastAppliedChangeTimeStamp { get; set; }

        public double RpoInMinutes { get; set; }

        public BookmarkDetails AppConsistentBookmarkDetails { get; set; }

        public BookmarkDetails CrashConsistentBookmarkDetails { get; set; }

        public AzureToOnPremFinalReplicationApplyDetails FinalReplicationCycleDetails { get; set; }

        public override string ToString() => this.RcmSafeToString();
    }

    public class BookmarkDetails
    {
        public string Id { get; set; }

        public ulong TimeInHundNanoSecondsFromJan1601 { get; set; }

        public ulong SequenceNumber { get; set; }

        public override string ToString() => this.RcmSafeToString();
    }
}
