/*
 * Data contracts for a process server. They cover an input that prepares one source disk for sync,
 * a component health report and nested protection health messages. The component health report
 * carries load, processor, memory, disk and throughput figures. Protection health nests two
 * levels: the protection-level message has its own health issues plus one replication-pair message
 * per entry, and each pair has its own issues and backlog. The monitoring input mirrors that
 * shape, with one protection-level request holding a list of per-replication inputs. Every
 * ToString goes through RcmDataContractUtils.RcmSafeToString, and every constructor of a class
 * with list properties creates those lists up front.
 */
using System;
using System.Collections.Generic;

namespace RcmContract
{
    public class ProcessServerPrepareForSyncInput
    {
        /// <summary>
        /// Both folder lists start empty, so a new instance carries empty lists rather than null
        /// and callers can add to them at once.
        /// </summary>
        public ProcessServerPrepareForSyncInput()
        {
            LogFoldersToCleanup = new List<string>();
            LogFoldersToCreate = new List<string>();
        }

        public string SourceMachineId { get; set; }

        public string SourceDiskId { get; set; }

        public List<string> LogFoldersToCleanup { get; set; }

        public List<string> LogFoldersToCreate { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class ProcessServerComponentHealthMsg : ApplianceComponentHealthMsgBase
    {
        public ProcessServerComponentHealthMsg() { }

        /// <summary>
        /// Each reading in this class is paired with a separate status string; this type neither
        /// derives a status from its number nor checks that the two agree.
        /// </summary>
        public long SystemLoad { get; set; }

        public string SystemLoadStatus { get; set; }

        public double ProcessorUsagePercentage { get; set; }

        public string ProcessorUsageStatus { get; set; }

        /// <summary>
        /// Total, available and used memory are set independently; nothing here enforces Used +
        /// Available = Total or ties MemoryUsagePercentage to them, and the disk space counts below
        /// follow the same pattern.
        /// </summary>
        public long TotalMemoryInBytes { get; set; }

        public long AvailableMemoryInBytes { get; set; }

        public long UsedMemoryInBytes { get; set; }

        public double MemoryUsagePercentage { get; set; }

        public string MemoryUsageStatus { get; set; }

        public long TotalSpaceInBytes { get; set; }

        public long AvailableSpaceInBytes { get; set; }

        public long UsedSpaceInBytes { get; set; }

        /// <summary>
        /// Denotes available/total. 
        /// </summary>
        public double FreeSpacePercentage { get; set; }

        public string DiskUsageStatus { get; set; }

        public long ThroughputUploadPendingDataInBytes { get; set; }

        /// <summary>
        /// Average of last 5 minutes
        /// </summary>
        public long ThroughputInBytes { get; set; }

        public string ThroughputStatus { get; set; }

        /// <summary>
        /// The delay in posting stats in last CX polling response.
        /// </summary>
        public TimeSpan DelayInPostingStats { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class ProcessServerProtectionPairHealthMsg
    {
        /// <summary>
        /// Both lists start empty; each replication-pair entry keeps its own HealthIssues, separate
        /// from the protection-level list on this object.
        /// </summary>
        public ProcessServerProtectionPairHealthMsg()
        {
            HealthIssues = new List<HealthIssue>();
            ReplicationPairHealthDetails = new List<ProcessServerReplicationPairHealthMsg>();
        }

        public List<HealthIssue> HealthIssues { get; set; }

        public List<ProcessServerReplicationPairHealthMsg> ReplicationPairHealthDetails { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class ProcessServerReplicationPairHealthMsg
    {
        public ProcessServerReplicationPairHealthMsg()
        {
            HealthIssues = new List<HealthIssue>();
        }

        public string ReplicationPairContext { get; set; }

        /// <summary>
        /// backlog
        /// </summary>
        public double DataPendingInBytes { get; set; }

        public List<HealthIssue> HealthIssues { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class ProcessServerMonitorProtectionHealthInput
    {
        public ProcessServerMonitorProtectionHealthInput()
        {
            // Starts empty; each entry carries its own DiskId, ReplicationSessionId, sync and
            // diff-sync sub-folder paths and ReplicationState.
            ReplicationMonitoringInputs = new List<ProcessServerMonitorReplicationHealthInput>();
        }

        public string ProtectionState { get; set; }

        public string LogRootFolder { get; set; }

        public List<ProcessServerMonitorReplicationHealthInput> ReplicationMonitoringInputs { get; set; }

        public string SourceMachineBiosId { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class ProcessServerMonitorReplicationHealthInput
    {
        public ProcessServerMonitorReplicationHealthInput() { }

        public string DiskId { get; set; }

        public string ReplicationSessionId { get; set; }

        public string SyncSubFolderPath { get; set; }

        public string DiffSyncSubFolderPath { get; set; }

        public string ReplicationState { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
