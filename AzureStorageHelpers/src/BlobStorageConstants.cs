namespace AzureStorageHelpers
{
    /// <summary>
    /// Represents the set of constants for blob operations.
    /// </summary>
    public static class BlobStorageConstants
    {
        /// <summary>
        /// Represents the maximum Blob Name Length for the storage emulator only.
        /// </summary>
        public const int MaxBlobNameLengthEmulator = 256;

        /// <summary>
        /// Represents the blob directory name format.
        /// </summary>
        public const string BlobDirectoryNameFormat = "{0}_{1}_{2}";

        /// <summary>
        /// Represents the blob name format.
        /// </summary>
        public const string BlobNameFormat = "{0}/{1}";
    }
}
