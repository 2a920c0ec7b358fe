namespace AzureStorageHelpers
{
    /// <summary>
    /// Represents the set of constants associated with Azure Storage.
    /// </summary>
    public static class AzureStorageConstants
    {
        /// <summary>
        /// Represents the Dsms connection string's prefix.
        /// </summary>
        public const string DsmsConnectionStringPrefix = "dsms://";

        /// <summary>
        /// Represents the Sas connection string's prefix.
        /// </summary>
        public const string SasConnectionStringPrefix = "sas://";
    }
}
