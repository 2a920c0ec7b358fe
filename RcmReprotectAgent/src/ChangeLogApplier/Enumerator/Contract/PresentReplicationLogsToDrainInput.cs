using RcmContract;

namespace RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract
{
    /// <summary>
    /// Identifies the replication pair and the log storage container whose files are listed for
    /// draining. The handler reads only the pair id, storage account id and container name, for
    /// logging and metrics.
    /// </summary>
    public class PresentReplicationLogsToDrainInput
    {
        /// <summary>
        /// Gets or sets the source machine id.
        /// </summary>
        public string SourceMachineId { get; set; }

        /// <summary>
        /// Gets or sets the source disk id.
        /// </summary>
        public string SourceDiskId { get; set; }

        /// <summary>
        /// Gets or sets the target disk id.
        /// </summary>
        public string TargetDiskId { get; set; }

        /// <summary>
        /// Gets or sets the replication pair id.
        /// </summary>
        public string ReplicationPairId { get; set; }

        /// <summary>
        /// Gets or sets the replication session id.
        /// </summary>
        public string ReplicationSessionId { get; set; }

        /// <summary>
        /// Gets or sets the log storage account arm id.
        /// </summary>
        public string LogStorageAccountArmId { get; set; }

        /// <summary>
        /// Gets or sets the log storage container name.
        /// </summary>
        public string LogStorageContainerName { get; set; }

        /// <summary>
        /// Converts to string.
        /// </summary>
        /// <returns>The display string.</returns>
        public override string ToString()
        {
            // The string form is built by RcmSafeToString rather than by printing the fields
            // directly.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
        
    }
}
