namespace RcmContract
{
    /// <summary>
    /// Describes constants for replication pair disk type
    /// </summary>
    public enum ReplicationPairDiskType
    {
        /// <summary>
        /// Disk is of managed type
        /// </summary>
        ManagedDisk,

        /// <summary>
        /// Disk is of unmanaged type
        /// </summary>
        UnmanagedDisk
    }
}
