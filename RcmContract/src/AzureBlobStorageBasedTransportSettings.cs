namespace RcmContract
{
    /// <summary>
    /// Blob upload settings; the container SAS URI is a secret and is hidden from text output.
    /// </summary>
    public class AzureBlobStorageBasedTransportSettings
    {
        /// <summary>
        /// Gets or sets  Resource Id of Fast Storage Account.
        /// </summary>
        public string StorageAccountArmId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ContainerName to be used to upload blobs.
        /// </summary>
        public string ContainerName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the storageAccount to be used for uploding blobs.
        /// </summary>
        public string BlobContainerSasUri
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the storage account's sas uri expiration time.
        /// </summary>
        public long SasUriExpirationTime
        {
            // Stored as a long; the unit is not fixed by this type.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type of the storage account to be used.
        /// </summary>
        public string LogStorageAccountType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type of the blob to be used for uploading.
        /// </summary>
        public string LogStorageBlobType
        {
            get;
            set;
        }

        /// <summary>
        /// Get the string associated with the object.
        /// </summary>
        /// <returns>The string associated with the object.</returns>
        public override string ToString()
        {
            // Redaction works on a copy, so the real SAS URI here is unchanged.
            return RcmDataContractUtils.RcmSafeToString(
                this,
                objectCopy =>
                {
                    // Removing blob container sas uri from the string.
                    objectCopy.BlobContainerSasUri = "<Removed>";
                    return objectCopy;
                });
        }
    }
}
