namespace AzureStorageHelpers
{
    /// <summary>
    /// Represents the cleanup status.
    /// </summary>
    public enum CleanupActivityStatus
    {
        /// <summary>
        /// Status is Pending, meaning the activity is in the queue for processing.
        /// </summary>
        Pending,

        /// <summary>
        /// Status is Complete, meaning the activity has finished processing in the cleanup service.
        /// </summary>
        Complete,
    }
}
