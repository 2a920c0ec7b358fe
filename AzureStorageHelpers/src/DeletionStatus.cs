namespace AzureStorageHelpers
{
    /// <summary>
    /// Represents the deletion status of a entity.
    /// </summary>
    public enum DeletionStatus
    {
        /// <summary>
        /// Represents the case when no deletion marker was present in the entity.
        /// </summary>
        None,

        /// <summary>
        /// Represents the case when a deletion marker is present on the entity.
        /// </summary>
        MarkedForDeletion,
    }
}
