namespace RcmReprotectAgent.ErrorHandling
{
#pragma warning disable CA1707
    public enum RcmReprotectAgentErrorCode
#pragma warning restore CA1707
    {
        /// <summary>
        /// General error used for telemetry aggregation.
        /// </summary>
        UnhandledException = 9000,

        /// <summary>
        /// Failure during validating differential apply job input.
        /// </summary>
        JobInputValidationFailed = 9003,

        /// <summary>
        /// Target device is missing or null.
        /// </summary>
        TargetDeviceMissing = 9004,

        /// <summary>
        /// Target disk is online.
        /// </summary>
        TargetDiskIsOnline = 9005,

        /// <summary>
        /// Failure during writing to target disk.
        /// </summary>
        TargetDiskWriteFailure = 9006,

        /// <summary>
        /// Writing would exceed source disk capacity
        /// </summary>
        WriteExceedsSourceDiskCapacity = 9007,

        /// <summary>
        /// Writing would exceed target disk capacity
        /// </summary>
        WriteExceedsTargetDiskCapacity = 9008,

        /// <summary>
        /// Failed download the files because access to container has expired.
        /// </summary>
        SharedAccessToContainerExpired = 9009,

        /// <summary>
        /// Differential files are missing corresponding base sync file.
        /// </summary>
        MissingDifferentialSyncFiles = 9010,

        /// <summary>
        /// Differential files are not applicable to disk checksum before applying to disk.
        /// </summary>
        DiffPriorToProcessedFile = 9011,

        /// <summary>
        /// Resync is required because an unknown reason.
        /// </summary>
        ResyncRequiredUnknownReason = 9012,

        /// <summary>
        /// Resync is required because something caused a resync.
        /// </summary>
        ResyncRequiredGenericError = 9013,

        /// <summary>
        /// Resync is required because differentials downloaded out-of-order due to S2 commit failure
        /// </summary>
        OutofOrderDifferrentialDueToS2CommitFailure = 9014,

        /// <summary>
        /// Change Record Data Integrity Validation Failure
        /// </summary>
        ChangeRecordDataIntegrityValidationFailed = 9015,

        /// <summary>
        /// Raised when change recor is empty during data integrity validation.
        /// </summary>
        ChangeRecordEmpty = 9016,

        /// <summary>
        /// Next ChangeRecord is not in sequence after performing data integrity validation.
        /// </summary>
        ChangeRecordNotInSequence = 9018,

        /// <summary>
        /// Source agent has triggered resync for this vm.
        /// </summary>
        ResyncRequiredBySourceAgent = 9019,

        /// <summary>
        /// Generic failure code for device Ids changed.
        /// </summary>
        DeviceChanged = 9020,

        /// <summary>
        /// Generic failure code for Write FileStream To OutputFileStream Failure
        /// </summary>
        InvalidFileOrDeviceHandle = 9021,

        /// <summary>
        /// Generic failure code for slow replication.
        /// </summary>
        SlowReplication = 9022,

        /// <summary>
        /// Failed to delete diff blob from storage account
        /// </summary>
        BlobDeletionFailed = 9023,

        /// <summary>
        /// Failed to delete diff files from local disk
        /// </summary>
        LocalFileDeletionFailed = 9024,
    }
}
