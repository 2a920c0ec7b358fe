namespace AzureStorageHelpers
{
    using System;

    /// <summary>
    /// Represents the set of azure table storage permissions.
    /// </summary>
    [Flags]
    public enum TablePermissions
    {
        /// <summary>
        /// No permissions.
        /// </summary>
        None = 0,

        /// <summary>
        /// Query permission.
        /// </summary>
        Query = 0x1,

        /// <summary>
        /// Add permission.
        /// </summary>
        Add = 0x2,

        /// <summary>
        /// Update permission.
        /// </summary>
        Update = 0x4,

        /// <summary>
        /// Delete permission.
        /// </summary>
        Delete = 0x8
    }
}
