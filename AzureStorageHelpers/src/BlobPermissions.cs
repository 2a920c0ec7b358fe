namespace AzureStorageHelpers
{
    using System;

    /// <summary>
    /// Represents the set of azure blob storage permissions.
    /// </summary>
    [Flags]
    public enum BlobPermissions
    {
        /// <summary>
        /// No permissions.
        /// </summary>
        None = 0,

        /// <summary>
        /// Read permission.
        /// </summary>
        Read = 0x1,

        /// <summary>
        /// Write permission.
        /// </summary>
        Write = 0x2,

        /// <summary>
        /// Delete permission.
        /// </summary>
        Delete = 0x4,

        /// <summary>
        /// List permission.
        /// </summary>
        List = 0x8,
    }
}
