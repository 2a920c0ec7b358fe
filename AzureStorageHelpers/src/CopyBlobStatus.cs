namespace AzureStorageHelpers
{
    /// <summary>
    /// Represents the status of a copy operation.
    /// </summary>
    public enum CopyBlobStatus
    {
        /// <summary>
        /// Represents an invalid copy status.
        /// </summary>
        Invalid,

        /// <summary>
        /// Represents a copy status of success.
        /// </summary>
        Success,

        /// <summary>
        /// Represents a copy status of pending.
        /// </summary>
        Pending,

        /// <summary>
        /// Represents a copy status of failed.
        /// </summary>
        Failed,

        /// <summary>
        /// Represents a copy status of aborted.
        /// </summary>
        Aborted,
    }
}
