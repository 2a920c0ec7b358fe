namespace AzureStorageHelpers {
    using Microsoft.WindowsAzure.Storage.Auth;

    /// <summary>
    /// Provides credentials for an Azure account.
    /// </summary>
    public class AzureStorageCredentials {
        /// <summary>
        /// Initializes a new instance of the <see cref="AzureStorageCredentials"/> class, using the specified account name and account key.
        /// </summary>
        /// <param name="accountName">The Azure account name.</param>
        /// <param name="accountKey">The Azure account key.</param>
        public AzureStorageCredentials(string accountName, byte[] accountKey)
            : this(new StorageCredentials(accountName, accountKey)) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureStorageCredentials"/> class, using the specified account credentials.
        /// </summary>
        /// <param name="accountAndKey">A <see cref="StorageCredentials"/> representing the specified account name and account key.</param>
        public AzureStorageCredentials(StorageCredentials accountAndKey) {
            // Kept internal so only this library passes the raw storage credentials to the storage
            // client.
            this.Credentials = accountAndKey;
        }

        /// <summary>
        /// The account credentials.
        /// </summary>
        /// <value>A <see cref="StorageCredentials"/> object for the specified account name and account key.</value>
        internal StorageCredentials Credentials { get; private set; }
    }
}
