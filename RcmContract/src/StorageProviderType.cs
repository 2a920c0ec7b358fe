namespace RcmContract
{
    /// <summary>
    /// Describes constants for a storage provider type.
    /// </summary>
    public enum StorageProviderType
    {
        /// <summary>
        /// Describes an Azure Blob Storage storage provider type.
        /// </summary>
        BlobStorage,

        /// <summary>
        /// Describes an Azure Managed Disk storage provider type.
        /// </summary>
        ManagedDisk,

        /// <summary>
        /// Describes a VMWare disk storage provider type.
        /// </summary>
        VMware,

        /// <summary>
        /// Describes an Azure Local storage provider type.
        /// </summary>
        MSVirtualDisk
    }
}
