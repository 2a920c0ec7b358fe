using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using LoggerInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace AzureStorageHelpers
{
	public class AzureCloudStorageAccount
    {
        private const string DefaultBlobEndpointBase = "core.windows.net";

        private const string DsmsPrefix = "dsms://";

        private const string SasPrefix = "sas://";

        #region constructors

        /// <summary>
        /// Constructor for account with key/key2
        /// </summary>
        public AzureCloudStorageAccount(StorageCredentials storageCredentials, Uri blobEndpoint, Uri queueEndpoint,  Uri tableEndpoint, Uri fileEndpoint)
            : this(new CloudStorageAccount(storageCredentials, blobEndpoint, queueEndpoint, tableEndpoint, fileEndpoint))
        {
            // The constructor chained to takes the name from the credentials or, for example,
            // "myacct" from "myacct.blob.core.windows.net" when the credentials carry none.
        }

        /// <summary>
        /// Constructor for account with SAS token
        /// </summary>
        public AzureCloudStorageAccount(string storageAccountName, string sasToken, string endpointSuffix = DefaultBlobEndpointBase)
            : this(new CloudStorageAccount(new StorageCredentials(sasToken), storageAccountName, endpointSuffix, useHttps: true))
        {
            // Runs after the chained constructor, so the name given here replaces the one that
            // constructor derived.
            this.usesSasToken = true;
            this.StorageAccountName = storageAccountName;
            this.endPointSuffix = endpointSuffix;
        }
        
        /// <summary>
        /// The name comes from the credentials; if they give none, it is the first host label of
        /// the first non-null endpoint in blob, queue, table order, for example "acct2" from
        /// "acct2.queue.core.windows.net" when only a queue endpoint is set.
        /// </summary>
        public AzureCloudStorageAccount(CloudStorageAccount account)
        {
            this.SclCloudStorageAccount = account;
            this.StorageAccountName = account.Credentials.AccountName;
            if (string.IsNullOrEmpty(this.StorageAccountName))
            {
                var endpoint = account.BlobEndpoint ?? account.QueueEndpoint ?? account.TableEndpoint;
                if (!string.IsNullOrEmpty(endpoint.ToString()))
                {
                    this.StorageAccountName = endpoint?.Host.Split('.')?.FirstOrDefault();
                }
            }
        }

        public AzureCloudStorageAccount(string secretIdentifier, string endPointSuffix = DefaultBlobEndpointBase)
            : this(DsmsHelper.DsmsSecretProvider.Instance.GetStorageAccount(secretIdentifier, endPointSuffix))
        {
            this.dsmsSecretIdentifier = secretIdentifier;
            this.endPointSuffix = endPointSuffix;
        }

        #endregion constructors

        /// <summary>
        /// A new instance is built on every read.
        /// </summary>
        public static AzureCloudStorageAccount DevelopmentStorageAccount
        {
            get { return new AzureCloudStorageAccount(CloudStorageAccount.DevelopmentStorageAccount); }
        }

        /// <summary>
        /// Set only by the secret-identifier constructor; ToConnectionString checks it before
        /// anything else.
        /// </summary>
        private string dsmsSecretIdentifier;

        private string endPointSuffix;

        /// <summary>
        /// True only for instances built by the SAS constructor.
        /// </summary>
        private bool usesSasToken;

        public StorageCredentials Credentials
        {
            get
            {
                return this.SclCloudStorageAccount.Credentials;
            }
        }

        [Obsolete("This term AccountName is ambiguous and mixes credential AccountName and storage AcccountName. Use StorageAccountName instead.")]
        public string AccountName
        {
            get
            {
                return this.SclCloudStorageAccount.Credentials.AccountName ?? this.StorageAccountName;
            }
        }

        public string StorageAccountName { get; private set; }

        public Uri BlobEndpoint
        {
            get
            {
                return this.SclCloudStorageAccount.BlobEndpoint;
            }
        }

        internal CloudStorageAccount SclCloudStorageAccount { get; private set; }

        public static AzureCloudStorageAccount Parse(string value)
        {
            return new AzureCloudStorageAccount(CloudStorageAccount.Parse(value));
        }

        public string GetSharedAccessSignature(SharedAccessAccountPolicy policy)
        {
            return this.SclCloudStorageAccount.GetSharedAccessSignature(policy);
        }

        /// <summary>
        /// Two instances are equal when their connection strings, secrets included, match ignoring
        /// case.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is AzureCloudStorageAccount && SclCloudStorageAccount.ToString(exportSecrets: true).Equals((obj as AzureCloudStorageAccount).SclCloudStorageAccount.ToString(exportSecrets: true), StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return SclCloudStorageAccount.ToString(exportSecrets: true).GetHashCode();
        }

        /// <summary>
        /// Checks to see if connection string uses dsms or sas token and returns corresponding CloudStorageAccount.
        /// Otherwise return based on regular connection string.
        /// </summary>
        /// <param name="value">Connection string.</param>
        /// <returns><see cref="AzureCloudStorageAccount"/></returns>
        internal static AzureCloudStorageAccount FromConnectionString(string value)
        {
            if (value.StartsWith(DsmsPrefix))
            {
                string endpointSuffix;
                string id;
                var idParts = value.Substring(DsmsPrefix.Length).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                AzureStorageHelperLibrary.Trace.Assert(CallInfo.Site(), idParts.Length == 2, "The DSMS connection string is in an incorrect format.");
                id = idParts[0];
                endpointSuffix = idParts[1];
                return new AzureCloudStorageAccount(id, endpointSuffix);
            }
            else if (value.StartsWith(SasPrefix))
            {
                //  The SAS connection string format expected is:
                //
                //      sas://AccountName=<>;EndpointSuffix=<>;SharedAccessSignature=<>
                //
                //  Parse the connection string in order to return the account name, endpoint suffix and the sas token.
                var parts = value.Substring(SasPrefix.Length).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                AzureStorageHelperLibrary.Trace.Assert(CallInfo.Site(), parts.Length == 4, "The SAS connection string is in an incorrect format.");

                // Each part is split at its first '=', so a token such as
                // "SharedAccessSignature=sv=x&sig=y" maps to key "SharedAccessSignature" and value
                // "sv=x&sig=y". A repeated key makes Add throw, and a part with no '=' gives an
                // index of -1, so Substring throws.
                var map = new Dictionary<string, string>();
                foreach (var part in parts)
                {
                    int index = part.IndexOf('=');
                    map.Add(part.Substring(0, index), part.Substring(index + 1));
                }

                // All three keys must be present, or the dictionary lookup throws
                // KeyNotFoundException.
                return new AzureCloudStorageAccount(map["AccountName"], map["SharedAccessSignature"], map["EndpointSuffix"]);
            }
            else
            {
                return new AzureCloudStorageAccount(CloudStorageAccount.Parse(value));
            }
        }

        internal string ToConnectionString()
        {
            if (!string.IsNullOrWhiteSpace(this.dsmsSecretIdentifier))
            {
                return DsmsPrefix + this.dsmsSecretIdentifier + ";" + this.endPointSuffix;
            }
            else if (this.usesSasToken)
            {
                // StorageAccountName and the endpoint suffix are always set by the SAS constructor.
                return SasPrefix + "DefaultEndpointsProtocol=https;AccountName=" + this.StorageAccountName + ";EndpointSuffix=" + this.endPointSuffix + ";SharedAccessSignature=" + this.Credentials.SASToken;
            }

            // The standard form includes the account key because secrets are exported.
            return this.SclCloudStorageAccount.ToString(exportSecrets: true);
        }
	}
}
