/*
 * Wraps the classic Azure Storage blob SDK so that callers work with the library's AzureCloud*
 * wrappers and see failures as AzureStorageException instead of StorageException. An instance
 * holds one CloudBlobClient, built from a connection string, an account wrapper or credentials.
 * Its retry policy and maximum execution time become the default request options for instance
 * calls that resolve blobs and containers through that client. The static members build SDK blob
 * objects straight from a SAS URI or explicit credentials and never touch that client. The text
 * insert and update methods make one extra attempt when the endpoint is loopback and the service
 * answers InternalError.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using LoggerInterface;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Instance members resolve containers and blobs through blobClient, so objects they return
    /// inherit its endpoint, credentials and default request options; static members take
    /// everything they need as parameters.
    /// </summary>
    public class BlobHelper
    {
        private static readonly string BaseUriFormat = "https://{0}.blob.core.windows.net";
        /// <summary>
        /// Account name that the credentials constructor treats as the local storage emulator,
        /// switching to the SDK's development blob endpoint instead of BaseUriFormat.
        /// </summary>
        private static readonly string DevelopmentStorageAccountName = "devstoreaccount1";

        /// <summary>
        /// Set only by the CloudStorageAccount constructor; the credentials constructor builds
        /// blobClient directly and leaves this field null.
        /// </summary>
        private CloudStorageAccount account;
        /// <summary>
        /// Used by the instance members; its DefaultRequestOptions carry the retry policy and
        /// execution limit chosen at construction.
        /// </summary>
        private CloudBlobClient blobClient;

        /// <summary>
        /// this constructor is provided for backwards compatibility.
        /// if using it, the BlobHelper will use the default Azure Storage retry policy of the client.
        /// if needing to alter an azure storage retry policy, please use the overloaded constructors
        ///    taking one of the retry policies inherited from the abstract AzureStorageRetryPolicy
        /// </summary>
        /// <param name="connectionString">The connection string is in the format: DefaultEndpointsProtocol=https;AccountName=ACCOUNTNAME;AccountKey=ACCOUNTKEY </param>
        public BlobHelper(string connectionString, TimeSpan? maxExecutionTime = null)
        : this(CloudStorageAccount.Parse(connectionString), null as AzureStorageRetryPolicy, maxExecutionTime)
        { 
        }

        /// <summary>
        /// Parses the connection string first, so a malformed string throws from
        /// CloudStorageAccount.Parse before any client exists; a null retryPolicy keeps the SDK's
        /// default policy.
        /// </summary>
        public BlobHelper(string connectionString, AzureStorageRetryPolicy retryPolicy, TimeSpan? maxExecutionTime = null)
        : this(CloudStorageAccount.Parse(connectionString), retryPolicy, maxExecutionTime)
        {
        }

        /// <summary>
        /// If this constructor is called account shouldn't be null.
        /// </summary>
        public BlobHelper(AzureCloudStorageAccount account, TimeSpan? maxExecutionTime = null)
        : this(account, null as AzureStorageRetryPolicy, maxExecutionTime)
        { 
        }

        /// <summary>
        /// Dereferences account to take its SclCloudStorageAccount, so passing null fails here with
        /// a NullReferenceException rather than a storage error.
        /// </summary>
        public BlobHelper(AzureCloudStorageAccount account, AzureStorageRetryPolicy retryPolicy, TimeSpan? maxExecutionTime = null)
        : this(account.SclCloudStorageAccount, retryPolicy, maxExecutionTime)
        { 
        }

        /// <summary>
        /// Forwards to the overload below with no retry policy, so the client keeps its default
        /// retry behaviour.
        /// </summary>
        public BlobHelper(StorageCredentials credentials, TimeSpan? maxExecutionTime = null)
        : this(credentials, null as AzureStorageRetryPolicy, maxExecutionTime)
        { 
        }

        /// <summary>
        /// Derives the endpoint from the account name alone, so it uses https and the public blob
        /// domain for every account except the emulator one; no other endpoint can be reached
        /// through this constructor.
        /// </summary>
        public BlobHelper(StorageCredentials credentials, AzureStorageRetryPolicy retryPolicy, TimeSpan? maxExecutionTime = null)
        {
            if (credentials.AccountName == DevelopmentStorageAccountName)
            {
                // The SDK's development storage endpoint is a loopback address, so IsLoopback ends
                // up true and the loopback retry path in the text upload methods becomes active.
                this.blobClient = new CloudBlobClient(CloudStorageAccount.DevelopmentStorageAccount.BlobEndpoint, credentials);
            }
            else
            {
                var str = string.Format(BaseUriFormat, credentials.AccountName);
                this.blobClient = new CloudBlobClient(new Uri(str), credentials);
            }

            // Only replaces the policy when one is given; otherwise the client keeps the retry
            // policy the SDK assigns by default.
            if (retryPolicy != null)
            {
                blobClient.DefaultRequestOptions.RetryPolicy = retryPolicy.PolicyToUse;
            }

            // Assigned even when null, so omitting maxExecutionTime leaves the client's requests
            // with no overall time limit.
            this.blobClient.DefaultRequestOptions.MaximumExecutionTime = maxExecutionTime;
            // Computed once from the final base URI; the text insert and update methods test the
            // same condition on blobClient.BaseUri directly.
            this.IsLoopback = this.blobClient.BaseUri.IsLoopback;
        }

        /// <summary>
        /// Builds the client from the account's own blob endpoint and credentials, so unlike the
        /// credentials constructor it honours whatever endpoint the connection string or account
        /// object specifies; the connection string and account wrapper constructors all end here.
        /// </summary>
        internal BlobHelper(CloudStorageAccount account, AzureStorageRetryPolicy retryPolicy = null, TimeSpan? maxExecutionTime = null)
        {
            this.account = account;
            this.blobClient = this.account.CreateCloudBlobClient();
            if (retryPolicy != null)
            {
                blobClient.DefaultRequestOptions.RetryPolicy = retryPolicy.PolicyToUse;
            }

            this.blobClient.DefaultRequestOptions.MaximumExecutionTime = maxExecutionTime;
            this.IsLoopback = this.blobClient.BaseUri.IsLoopback;
        }

        /// <summary>
        /// True when the client's base URI points at the local machine, as with the storage
        /// emulator.
        /// </summary>
        public bool IsLoopback { get; private set; }

        public bool IsSoftDeleteEnabled()
        {
            // Starts as false and is overwritten by the service answer; a null properties object,
            // a missing retention policy or a null Enabled flag all end as null, which the final
            // check maps to false.
            bool? isSoftDeleteEnabled = false;
            try
            {
                // A network call made with the client's default request options, so its retry
                // policy and time limit apply.
                var serviceProperties = blobClient.GetServiceProperties();
                isSoftDeleteEnabled = serviceProperties?.DeleteRetentionPolicy?.Enabled;
            }
            catch (StorageException s)
            {
                // The failure is logged before wrapping, so callers get both a trace entry and the
                // AzureStorageException.
                AzureStorageHelperLibrary.Trace.LogError(CallInfo.Site(), "Failure occured while fetching soft delete information Exception: {0}.", s.ToString());
                throw new AzureStorageException(s);
            }
            
            // Example: Enabled true gives true; Enabled false, or a null anywhere along the chain,
            // gives false.
            return isSoftDeleteEnabled != null && isSoftDeleteEnabled.Value;
        }

        #region BlobLevelOperation-SASUri-Overloads

        /// <summary>
        /// Needs no instance because the URI itself must carry the SAS token; no credentials are
        /// attached. The caller owns ms, which is neither rewound nor disposed here.
        /// </summary>
        public static void DownloadPageBlobToStream(string blobSasUri, Stream ms, TimeSpan? maxExecutionTime = null)
        {
            CloudPageBlob cloudPageBlob = new CloudPageBlob(new Uri(blobSasUri));
            // Uses exponential retry regardless of any client settings, applies the optional
            // overall time limit, and skips MD5 validation so a stored hash that does not match
            // the content does not fail the download.
            BlobRequestOptions blobRequestOptions = new BlobRequestOptions() { RetryPolicy = new Microsoft.WindowsAzure.Storage.RetryPolicies.ExponentialRetry(), MaximumExecutionTime = maxExecutionTime, DisableContentMD5Validation = true };

            try
            {
                cloudPageBlob.DownloadToStream(ms, null, blobRequestOptions, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }

        }
        #endregion

        #region BlockBlobLevelOperation-Credential-Overloads

        /// <summary>
        /// Reads the base blob's attributes first, so a missing blob or rejected credentials fail
        /// before a snapshot is attempted. It then refreshes the snapshot's attributes so the
        /// returned wrapper carries its properties and snapshot time. With null metadata the
        /// service copies the base blob's metadata to the snapshot.
        /// </summary>
        public static AzureCloudBlob CreateBlockBlobSnapshot(string blobAbsoluteUri, StorageCredentials credentials, IDictionary<string, string> metadata = null)
        {
            try
            {
                var blob = new CloudBlockBlob(new Uri(blobAbsoluteUri), credentials);
                blob.FetchAttributes(null, null, StorageHelperExtensions.GetOperationContext());
                var blockBlobSnapshot = blob.CreateSnapshot(metadata, null, null, StorageHelperExtensions.GetOperationContext());
                blockBlobSnapshot.FetchAttributes(null, null, StorageHelperExtensions.GetOperationContext());
                return new AzureCloudBlob(blockBlobSnapshot);
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        /// <summary>
        /// A null snapshotTime leaves the offset empty, so the call targets the base blob itself
        /// rather than a snapshot; the result is false when the target is already absent.
        /// </summary>
        public static bool DeleteBlockBlobSnapshotIfExists(string blobAbsoluteUri, DateTime? snapshotTime, AzureStorageCredentials credentials)
        {
            DateTimeOffset? snapshotTimeOffset = new DateTimeOffset?();

            if (snapshotTime.HasValue)
            {
                // The DateTime converts by its Kind: a Utc value gets a zero offset, while a Local
                // or Unspecified value is read as local time, so only a UTC value names the
                // snapshot time exactly.
                snapshotTimeOffset = new DateTimeOffset?((DateTimeOffset)snapshotTime.Value);
            }

            var blob = new CloudBlockBlob(new Uri(blobAbsoluteUri), snapshotTimeOffset, credentials.Credentials);

            try
            {
                // DeleteSnapshotsOption.None deletes only the addressed object; for a base blob
                // that still has snapshots the service refuses, and that surfaces as
                // AzureStorageException.
                return blob.DeleteIfExists(DeleteSnapshotsOption.None, null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        #endregion

        #region SasUri-Overloads

        /// <summary>
        /// No credentials are attached and nothing is fetched; the URI must carry its own SAS or
        /// point at a public blob for later calls to succeed.
        /// </summary>
        public static AzureCloudPageBlob GetPageBlob(Uri blobSasUri)
        {
            return new AzureCloudPageBlob(new CloudPageBlob(blobSasUri));
        }

        /// <summary>
        /// Builds the reference locally without any request; existence and access are only checked
        /// by later operations.
        /// </summary>
        public static AzureCloudPageBlob GetPageBlob(Uri blobUri, StorageCredentials creds)
        {
            var blob = new CloudPageBlob(blobUri, creds);
            return new AzureCloudPageBlob(blob);
        }

        /// <summary>
        /// Always creates a block blob reference, whatever type the blob at that URI actually has.
        /// </summary>
        public static AzureCloudBlob GetBlob(Uri blobUri, StorageCredentials creds)
        {
            var blob = new CloudBlockBlob(blobUri, creds);
            return new AzureCloudBlob(blob);
        }

        /// <summary>
        /// Container counterpart of GetPageBlob(Uri); no request is made and the URI must carry its
        /// own SAS.
        /// </summary>
        public static AzureCloudBlobContainer GetContainer(Uri sasUri)
        {
            return new AzureCloudBlobContainer(new CloudBlobContainer(sasUri));
        }

        /// <summary>
        /// Translates the library's flag enum into the SDK's SAS flags one bit at a time, starting
        /// from None. Example: Read | List yields SharedAccessBlobPermissions.Read | List. Only
        /// these four flags are mapped, so any other bit is dropped, and an empty input yields
        /// None.
        /// </summary>
        public static SharedAccessBlobPermissions GetSasPermissions(BlobPermissions blobPermissions)
        {
            var sharedAccessBlobPermissions = SharedAccessBlobPermissions.None;
            if ((blobPermissions & BlobPermissions.Read) == BlobPermissions.Read)
            {
                sharedAccessBlobPermissions |= SharedAccessBlobPermissions.Read;
            }
            if ((blobPermissions & BlobPermissions.Write) == BlobPermissions.Write)
            {
                sharedAccessBlobPermissions |= SharedAccessBlobPermissions.Write;
            }
            if ((blobPermissions & BlobPermissions.Delete) == BlobPermissions.Delete)
            {
                sharedAccessBlobPermissions |= SharedAccessBlobPermissions.Delete;
            }
            if ((blobPermissions & BlobPermissions.List) == BlobPermissions.List)
            {
                sharedAccessBlobPermissions |= SharedAccessBlobPermissions.List;
            }
            return sharedAccessBlobPermissions;
        }

        /// <summary>
        /// Static, so it uses whatever credentials the wrapped blob already carries; it deletes
        /// only the addressed object and throws a wrapped error if that object does not exist.
        /// </summary>
        public static void Delete(AzureCloudBlob blob)
        {
            try
            {
                blob.Blob.Delete(DeleteSnapshotsOption.None, null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        #endregion

        #region PageBlobLevelOperation-StoredInAzureObjects

        /// <summary>
        /// Creates a snapshot of the pageblob.
        /// </summary>
        public AzureCloudPageBlob CreatePageSnapshot(string blobAbsoluteUri, IDictionary<string, string> metadata = null)
        {
            try
            {
                // Only this client's credentials are attached; the endpoint comes entirely from
                // blobAbsoluteUri, which may name an account other than the one at the client's
                // base URI.
                var blob = new CloudPageBlob(new Uri(blobAbsoluteUri), this.blobClient.Credentials);
                // Fetching first makes a missing blob fail before any snapshot is attempted.
                blob.FetchAttributes(null, null, StorageHelperExtensions.GetOperationContext());
                var pageBlobSnapshot = blob.CreateSnapshot(metadata, null, null, StorageHelperExtensions.GetOperationContext());
                // Refreshes the new snapshot so the returned wrapper carries its properties and
                // snapshot time.
                pageBlobSnapshot.FetchAttributes(null, null, StorageHelperExtensions.GetOperationContext());
                return new AzureCloudPageBlob(pageBlobSnapshot);
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        /// <summary>
        /// Page blob counterpart of DeleteBlockBlobSnapshotIfExists, using this client's
        /// credentials; a null snapshotTime addresses the base blob.
        /// </summary>
        public bool DeletePageBlobSnapshotIfExists(string blobAbsoluteUri, DateTime? snapshotTime)
        {
            DateTimeOffset? snapshotTimeOffset = new DateTimeOffset?();

            if (snapshotTime.HasValue)
            {
                // The conversion follows the DateTime's Kind, as in the block blob version, so a
                // UTC value gives the exact snapshot time.
                snapshotTimeOffset = new DateTimeOffset?((DateTimeOffset)snapshotTime.Value);
            }

            // The snapshot time becomes part of the reference, so the delete below hits only that
            // snapshot when one is given.
            var blob = new CloudPageBlob(new Uri(blobAbsoluteUri), snapshotTimeOffset, this.blobClient.Credentials);

            try
            {
                return blob.DeleteIfExists(DeleteSnapshotsOption.None, null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        /// <summary>
        /// Only delete operation
        /// </summary>
        public void Delete(AzureCloudPageBlob blob)
        {
            try
            {
                // Unlike DeletePageBlobAndSnapshots, this throws when the blob is missing and
                // leaves snapshots untouched, so the service rejects it for a base blob that still
                // has snapshots.
                blob.PageBlob.Delete(DeleteSnapshotsOption.None, null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }
        #endregion

        #region ContainerLevelOperation-StoredInAzureObjects

        public AzureCloudBlobContainer CreateContainer(string containerName)
        {
            // GetContainerReference only builds a local reference; the request happens in the call
            // below.
            CloudBlobContainer blobContainerRef = this.blobClient.GetContainerReference(containerName);
            try
            {
                // An existing container is not an error, so repeated calls with the same name
                // succeed and return a wrapper each time.
                blobContainerRef.CreateIfNotExists(null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }

            return new AzureCloudBlobContainer(blobContainerRef);
        }

        /// <summary>
        /// Asynchronous form of CreateContainer; because the method is async, the wrapped exception
        /// is delivered through the returned task.
        /// </summary>
        public async Task<AzureCloudBlobContainer> CreateContainerAsync(string containerName)
        {
            CloudBlobContainer blobContainerRef = this.blobClient.GetContainerReference(containerName);
            try
            {
                await blobContainerRef.CreateIfNotExistsAsync(null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }

            return new AzureCloudBlobContainer(blobContainerRef);
        }

        public void DeleteContainer(string containerName)
        {
            CloudBlobContainer blobContainerRef = this.blobClient.GetContainerReference(containerName);
            try
            {
                // Only a StorageException escaping this call is wrapped; DeleteContainerEx below
                // deletes through the SDK's Delete and passes an operation context instead.
                blobContainerRef.DeleteContainer();
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        public void DeleteContainerEx(string containerName)
        {
            var blobContainerRef = this.blobClient.GetContainerReference(containerName);
            try
            {
                // Plain SDK delete, so a missing container throws and is wrapped rather than
                // ignored.
                blobContainerRef.Delete(null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        /// <summary>
        /// No request is made, so the container need not exist until the wrapper is used.
        /// </summary>
        public AzureCloudBlobContainer GetContainer(string containerName)
        {
            return new AzureCloudBlobContainer(this.blobClient.GetContainerReference(containerName));
        }

        /// <summary>
        /// A null prefix lists every container of the account; the details flag controls what extra
        /// data, such as metadata, each entry carries.
        /// </summary>
        public List<AzureCloudBlobContainer> ListContainers(string containerPrefixName = null, ContainerListingDetails containerListingDetails = ContainerListingDetails.None)
        {
            List<AzureCloudBlobContainer> azCloudBlobContainer = new List<AzureCloudBlobContainer>();
            try
            {
                // The SDK enumerable fetches further pages while it is walked, so the loop sits
                // inside the try to wrap errors from any page, and the whole list is built before
                // returning. Example: three matching containers give three wrappers, and no match
                // gives an empty list.
                foreach (var blobContainerRef in this.blobClient.ListContainers(containerPrefixName, containerListingDetails, null, StorageHelperExtensions.GetOperationContext()))
                {
                    azCloudBlobContainer.Add(new AzureCloudBlobContainer(blobContainerRef));
                }
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }

            return azCloudBlobContainer;

        }

        #endregion

        #region BlobLevelOperation-CallableWithoutContainer 
        /// <summary>
        /// Used to construct a blob object for performing blob operations without container. 
        /// Mostly used for copy operation.
        /// </summary>
        public AzureCloudBlob GetBlob(string blobUri)
        {
            // Attaches this client's credentials to a full blob URI, so the blob may live outside
            // the client's base URI; no request is made.
            return new AzureCloudBlob(new CloudBlockBlob(new Uri(blobUri), this.blobClient.Credentials));
        }

        public AzureCloudBlob GetBlob(Uri blobSasUri)
        {
            // No credentials are attached, so the URI must carry its own SAS token.
            return new AzureCloudBlob(new CloudBlockBlob(blobSasUri));
        }

        public AzureCloudBlob GetBlob(String containerName, String blobName)
        {
            // Resolves through GetContainer, so the blob URI is built from the client's base URI,
            // the container name and the blob name.
            return new AzureCloudBlob(GetContainer(containerName).Container.GetBlockBlobReference(blobName));
        }

        public AzureCloudPageBlob GetPageBlob(String containerName, String blobName)
        {
            // Delegates to the container wrapper, so the page blob shares this client's endpoint
            // and credentials.
            return GetContainer(containerName).GetPageBlob(blobName);
        }

        /// <summary>
        /// Used to construct a pageblob object for performing blob operations without container. 
        /// Mostly used for copy operation.
        /// </summary>
        public AzureCloudPageBlob GetPageBlob(string blobName)
        {
            // blobName is parsed as an absolute URI; a bare name makes the Uri constructor throw
            // UriFormatException before any storage call.
            return new AzureCloudPageBlob(new CloudPageBlob(new Uri(blobName), this.blobClient.Credentials));
        }

        #endregion

        #region BlobLevelOperation-ContainerDependent
        /// <summary>
        /// Insert operation - will throw exception if the file already exist.
        /// </summary>
        public AzureCloudBlob InsertTextBlob(AzureCloudBlobContainer blobContainer, string blobName, string textToUpload)
        {
            var blockBlob = blobContainer.Container.GetBlockBlobReference(blobName);
            // If-None-Match "*" makes the upload fail with a conditional error when any blob of
            // that name exists, so this method never overwrites.
            var condition = AccessCondition.GenerateIfNoneMatchCondition("*");

            try
            {
                // The text is encoded as UTF-8 and sent under the insert-only condition.
                blockBlob.UploadText(textToUpload, Encoding.UTF8, condition, null, StorageHelperExtensions.GetOperationContext());
                return new AzureCloudBlob(blockBlob);
            }
            catch(StorageException storageException)
            {
                // BlobLoopbackWorkaround
                if (this.blobClient.BaseUri.IsLoopback && storageException.GetErrorCode() == StorageServiceErrorCode.InternalError)
                {
                    // One extra attempt is made only on a loopback endpoint after an
                    // InternalError; every other first failure is wrapped and thrown at once.
                    try
                    {
                        blockBlob.UploadText(textToUpload, Encoding.UTF8, condition, null, StorageHelperExtensions.GetOperationContext());
                        return new AzureCloudBlob(blockBlob);
                    }
                    catch(StorageException retryStorageException)
                    {
                        // A retry that fails for a different reason, such as the insert-only
                        // condition, surfaces that new error.
                        if (retryStorageException.GetErrorCode() != StorageServiceErrorCode.InternalError)
                        {
                            throw new AzureStorageException(retryStorageException);
                        }
                        else
                        {
                            AzureStorageHelperLibrary.Trace.LogError(CallInfo.Site(), "Retry on InternalError failed when inserting blob '{0}'. Exception: {1}.", blobName, retryStorageException.ToString());
                            // A second InternalError is logged and the first exception is
                            // rethrown, so the retry's exception only reaches the log.
                            throw new AzureStorageException(storageException);
                        }
                    }
                }
                else
                {
                    throw new AzureStorageException(storageException);
                }
            }
        }

        /// <summary>
        /// Asynchronous form of InsertTextBlob with the same insert-only condition and the same
        /// single loopback retry.
        /// </summary>
        public async Task<AzureCloudBlob> InsertTextBlobAsync(AzureCloudBlobContainer blobContainer, string blobName, string textToUpload)
        {
            var blockBlob = blobContainer.Container.GetBlockBlobReference(blobName);
            var condition = AccessCondition.GenerateIfNoneMatchCondition("*");

            try
            {
                await blockBlob.UploadTextAsync(textToUpload, Encoding.UTF8, condition, null, StorageHelperExtensions.GetOperationContext());
                return new AzureCloudBlob(blockBlob);
            }
            catch (StorageException storageException)
            {
                // BlobLoopbackWorkaround
                if (this.blobClient.BaseUri.IsLoopback && storageException.GetErrorCode() == StorageServiceErrorCode.InternalError)
                {
                    try
                    {
                        // The retry is awaited inside the catch block, which C# allows in async
                        // methods, and reuses the same condition.
                        await blockBlob.UploadTextAsync(textToUpload, Encoding.UTF8, condition, null, StorageHelperExtensions.GetOperationContext());
                        return new AzureCloudBlob(blockBlob);
                    }
                    catch (StorageException retryStorageException)
                    {
                        if (retryStorageException.GetErrorCode() != StorageServiceErrorCode.InternalError)
                        {
                            // As in the synchronous version, a different error from the retry is
                            // the one the caller sees.
                            throw new AzureStorageException(retryStorageException);
                        }
                        else
                        {
                            AzureStorageHelperLibrary.Trace.LogError(CallInfo.Site(), "Retry on InternalError failed when inserting blob '{0}'. Exception: {1}.", blobName, retryStorageException.ToString());
                            // Repeated InternalError rethrows the first failure after logging the
                            // second.
                            throw new AzureStorageException(storageException);
                        }
                    }

                }
                else
                {
                    throw new AzureStorageException(storageException);
                }
            }
        }

        /// <summary>
        /// Used for updating an existing blob in azure storage.
        /// </summary>
        /// <param name="blobContainer">Valid Azure container.</param>
        /// <param name="blobName">Name of the blob.</param>
        /// <param name="textToUpload">Text to write in the blob</param>
        /// <param name="eTag">Valid eTag of the existing blob</param>
        /// <exception cref="AzureStorageException">Will throw this exception incase the etag does not match, or if the container is invalid, etc..</exception>
        public void UpdateTextBlob(AzureCloudBlobContainer blobContainer, string blobName, string textToUpload, string eTag, out AzureCloudBlob azBlob)
        {
            var blockBlob = blobContainer.Container.GetBlockBlobReference(blobName);
            // If-Match ties the write to the eTag the caller last read, so a change made in
            // between makes the upload fail instead of overwriting it.
            var condition = AccessCondition.GenerateIfMatchCondition(eTag);
            try
            {
                blockBlob.UploadText(textToUpload, Encoding.UTF8, condition, null, StorageHelperExtensions.GetOperationContext());
                // azBlob is assigned on every successful path; every other path leaves through an
                // exception, which satisfies the out parameter rule.
                azBlob = new AzureCloudBlob(blockBlob);
            }
            catch (StorageException storageException)
            {
                // BlobLoopbackWorkaround
                if (this.blobClient.BaseUri.IsLoopback && storageException.GetErrorCode() == StorageServiceErrorCode.InternalError)
                {
                    try
                    {
                        // Same single loopback retry as InsertTextBlob, with the same eTag
                        // condition; a changed blob fails this retry with a conditional error.
                        blockBlob.UploadText(textToUpload, Encoding.UTF8, condition, null, StorageHelperExtensions.GetOperationContext());
                        azBlob = new AzureCloudBlob(blockBlob);
                    }
                    catch (StorageException retryStorageException)
                    {
                        if (retryStorageException.GetErrorCode() != StorageServiceErrorCode.InternalError)
                        {
                            throw new AzureStorageException(retryStorageException);
                        }
                        else
                        {
                            // Logs the eTag alongside the blob name, then throws the first
                            // failure.
                            AzureStorageHelperLibrary.Trace.LogError(CallInfo.Site(), "Retry on InternalError failed when updating blob '{0}' with eTag '{1}'. Exception: {2}.", blobName, eTag, retryStorageException.ToString());
                            throw new AzureStorageException(storageException);
                        }
                    }
                }
                else
                {
                    throw new AzureStorageException(storageException);
                }
            }
        }

        /// <summary>
        /// Used for updating an existing blob in azure storage.
        /// </summary>
        /// <param name="blobContainer">Valid Azure container.</param>
        /// <param name="blobName">Name of the blob.</param>
        /// <param name="textToUpload">Text to write in the blob</param>
        /// <param name="eTag">Valid eTag of the existing blob</param>
        /// <exception cref="AzureStorageException">Will throw this exception incase the etag does not match, or if the container is invalid, etc..</exception>
        public async Task<AzureCloudBlob> UpdateTextBlobAsync(AzureCloudBlobContainer blobContainer, string blobName, string textToUpload, string eTag)
        {
            // Returns the wrapper instead of using an out parameter, since async methods cannot
            // have out parameters; otherwise it behaves like UpdateTextBlob.
            var blockBlob = blobContainer.Container.GetBlockBlobReference(blobName);
            var condition = AccessCondition.GenerateIfMatchCondition(eTag);
            try
            {
                await blockBlob.UploadTextAsync(textToUpload, Encoding.UTF8, condition, null, StorageHelperExtensions.GetOperationContext());
                return new AzureCloudBlob(blockBlob);
            }
            catch (StorageException storageException)
            {
                // BlobLoopbackWorkaround
                if (this.blobClient.BaseUri.IsLoopback && storageException.GetErrorCode() == StorageServiceErrorCode.InternalError)
                {
                    try
                    {
                        // The retry is awaited under the same eTag condition as the first attempt.
                        await blockBlob.UploadTextAsync(textToUpload, Encoding.UTF8, condition, null, StorageHelperExtensions.GetOperationContext());
                        return new AzureCloudBlob(blockBlob);
                    }
                    catch (StorageException retryStorageException)
                    {
                        if (retryStorageException.GetErrorCode() != StorageServiceErrorCode.InternalError)
                        {
                            throw new AzureStorageException(retryStorageException);
                        }
                        else
                        {
                            AzureStorageHelperLibrary.Trace.LogError(CallInfo.Site(), "Retry on InternalError failed when updating blob '{0}' with eTag '{1}'. Exception: {2}.", blobName, eTag, retryStorageException.ToString());
                            // A second InternalError is logged and the original exception is
                            // thrown.
                            throw new AzureStorageException(storageException);
                        }
                    }
                }
                else
                {
                    throw new AzureStorageException(storageException);
                }

            }
        }

        public AzureCloudBlob UploadFile(AzureCloudBlobContainer blobContainer, string blobName, string fileToUpload)
        {
            var blockBlob = blobContainer.Container.GetBlockBlobReference(blobName);
            try
            {
               // No access condition is given, so an existing blob is replaced; a file-system
               // error is not a StorageException and passes through unwrapped.
               blockBlob.UploadFromFile(fileToUpload, null, null, StorageHelperExtensions.GetOperationContext());
               return new AzureCloudBlob(blockBlob);
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        /// <summary>
        /// UploadTextBlob - will overwrite if blob already exist.
        /// </summary>
        public AzureCloudBlob UploadTextBlob(AzureCloudBlobContainer blobContainer, string blobName, string textToUpload)
        {
            var blockBlob = blobContainer.Container.GetBlockBlobReference(blobName);
            try
            {
                // The whole text is encoded to UTF-8 in memory first; a null textToUpload makes
                // GetBytes throw ArgumentNullException, which the catch does not wrap.
                using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(textToUpload)))
                {
                    // No access condition, so an existing blob is replaced rather than rejected.
                    blockBlob.UploadFromStream(stream, null, null, StorageHelperExtensions.GetOperationContext());
                }

                return new AzureCloudBlob(blockBlob);
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        /// <summary>
        /// UploadTextBlob - will overwrite if blob already exist.
        /// </summary>
        public async Task<AzureCloudBlob> UploadTextBlobAsync(AzureCloudBlobContainer blobContainer, string blobName, string textToUpload)
        {
            var blockBlob = blobContainer.Container.GetBlockBlobReference(blobName);
            try
            {
                // Encoding happens inside the try, but only StorageException is wrapped, so
                // encoding errors pass through as they are.
                var data = System.Text.Encoding.UTF8.GetBytes(textToUpload);
                using (var ms = new MemoryStream(data))
                {
                    await blockBlob.UploadFromStreamAsync(ms, null, null, StorageHelperExtensions.GetOperationContext());
                }

                return new AzureCloudBlob(blockBlob);
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        /// <summary>
        /// Same UTF-8 encoding and overwrite behaviour, writing through an existing wrapper instead
        /// of resolving a name in a container.
        /// </summary>
        public void UploadTextBlob(AzureCloudBlob blob, string textToUpload)
        {
            try
            {
                using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(textToUpload)))
                {
                    blob.Blob.UploadFromStream(stream, null, null, StorageHelperExtensions.GetOperationContext());
                }
            }
            catch(StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        public void UploadDataFromStream(AzureCloudBlob blob, MemoryStream dataStream, bool overwrite = true)
        {
            try
            {
                // A null condition lets the upload overwrite. With overwrite false, If-None-Match
                // "*" is used, so two such calls on the same blob succeed once and throw a wrapped
                // conflict the second time.
                AccessCondition accessCondition = null;
                if (overwrite == false)
                {
                    accessCondition = AccessCondition.GenerateIfNotExistsCondition();
                }

                // The caller owns dataStream; it is neither rewound nor disposed here.
                blob.Blob.UploadFromStream(dataStream, accessCondition, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        public string DownloadTextBlob(AzureCloudBlobContainer blobContainer, string blobName)
        {
            AzureCloudBlob azBlob;
            // Discards the wrapper returned by the overload below and keeps only the text.
            return DownloadTextBlob(blobContainer, blobName, out azBlob);
        }

        public string DownloadTextBlob(AzureCloudBlobContainer blobContainer, string blobName, out AzureCloudBlob azBlob)
        {
            // The whole blob is buffered in memory before decoding, so memory use grows with blob
            // size.
            using (var ms = new MemoryStream())
            {
                var blockBlob = blobContainer.Container.GetBlockBlobReference(blobName);
                // MD5 validation is off, as in DownloadPageBlobToStream.
                var blobRequestOptions = new BlobRequestOptions() { DisableContentMD5Validation = true };
                try
                {
                    blockBlob.DownloadToStream(ms, null, blobRequestOptions, StorageHelperExtensions.GetOperationContext());
                    // The wrapper is built only after a successful download; a missing blob throws
                    // a wrapped error and no text is returned.
                    azBlob = new AzureCloudBlob(blockBlob);
                }
                catch (StorageException storageException)
                {
                    throw new AzureStorageException(storageException);
                }
                
                // The bytes are decoded as UTF-8, and a zero-length blob yields an empty string.
                return System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Returns the text and the wrapper as a tuple, since async methods cannot use out
        /// parameters.
        /// </summary>
        public async Task<Tuple<string, AzureCloudBlob>> DownloadTextBlobAsync(AzureCloudBlobContainer blobContainer, string blobName)
        {
            using (var ms = new MemoryStream())
            {
                var blockBlob = blobContainer.Container.GetBlockBlobReference(blobName);
                AzureCloudBlob azBlob;
                BlobRequestOptions blobRequestOptions = new BlobRequestOptions() { DisableContentMD5Validation = true };
                try
                {
                    await blockBlob.DownloadToStreamAsync(ms, null, blobRequestOptions, StorageHelperExtensions.GetOperationContext());
                    azBlob = new AzureCloudBlob(blockBlob);
                }
                catch (StorageException storageException)
                {
                    throw new AzureStorageException(storageException);
                }
                // Same UTF-8 decoding as the synchronous version.
                return Tuple.Create<string, AzureCloudBlob>(System.Text.Encoding.UTF8.GetString(ms.ToArray()), azBlob);
            }
        }

        /// <param name="data">Array data in 512 multiple, null to create a sparse PageBlock</param>
        [Obsolete("Use AzureCloudBlobContainer.CreatePageBlob directly.")]
        public AzureCloudPageBlob CreatePageBlob(AzureCloudBlobContainer blobContainer, string blobName, long blobSize, byte[] data = null)
        {
            // Forwards to the container wrapper, passing true and null for its last two arguments.
            return blobContainer.CreatePageBlob(blobName, blobSize, data, true, null);
        }

        public Task StartCopyAsync(AzureCloudBlobContainer sourceContainer, string sourceBlobName, AzureCloudBlobContainer destinationContainer, string destinationBlobName)
        {
            // Both ends are resolved as page blobs in their containers; only local references are
            // built here.
            var sourceBlob = sourceContainer.Container.GetPageBlobReference(sourceBlobName);
            var destBlob = destinationContainer.Container.GetPageBlobReference(destinationBlobName);
            
            try
            {
                // The method is not async, so only a StorageException thrown while starting the
                // call is wrapped; a failure reported through the returned task reaches the
                // awaiter unwrapped. The task completes once the service accepts the copy, not
                // when the copy finishes.
                return destBlob.StartCopyAsync(sourceBlob);
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        [Obsolete("Use AzureCloudBlobContainer.DeletePageBlobAndSnapshots directly.")]
        public void DeletePageBlobAndSnapshotsInContainer(AzureCloudBlobContainer container, string blobName)
        {
            // Forwards to the container wrapper's own method.
            container.DeletePageBlobAndSnapshots(blobName);
        }

        public void DeletePageBlobAndSnapshots(AzureCloudPageBlob pageBlob)
        {
            try
            {
                // IncludeSnapshots removes the blob together with all its snapshots, and
                // DeleteIfExists makes a missing blob a no-op; the boolean result is discarded.
                pageBlob.PageBlob.DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots, null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException storageException)
            {
                throw new AzureStorageException(storageException);
            }
        }

        public List<AzureCloudPageBlob> ListPageBlobsInContainer(string containerName, BlobListingDetails blobListingDetails = BlobListingDetails.Snapshots, string blobPrefixName = null, AzureStorageOperationContext azOpContext = null)
        {
            // Snapshots are listed by default, so the result may hold several entries for one blob
            // name.
            var azContainer = this.GetContainer(containerName);
            return azContainer.ListPageBlobs(blobListingDetails, blobPrefixName, azOpContext);
        }

        public AzurePageBlobResultSegment ListPageBlobsInContainerSegmented(string containerName, int maxResultsCount, BlobListingDetails blobListingDetails = BlobListingDetails.Snapshots,
                                                                            BlobContinuationToken currentContinuationToken = null, string blobPrefixName = null, AzureStorageOperationContext azOpContext = null)
        {
            // maxResultsCount caps a single page; a null currentContinuationToken starts from the
            // first page.
            var azContainer = this.GetContainer(containerName);
            return azContainer.ListPageBlobsSegmented(maxResultsCount, blobListingDetails, currentContinuationToken, blobPrefixName, azOpContext);
        }

        public AzureBlobDirectoryResultSegment ListDirectoriesInContainerSegmented(string containerName, int maxResultsCount, BlobListingDetails blobListingDetails = BlobListingDetails.None,
                                                                                   BlobContinuationToken currentContinuationToken = null, string directoryPrefixName = null, AzureStorageOperationContext azOpContext = null)
        {
            // Same paging pattern for virtual directories, but without snapshots by default.
            var azContainer = this.GetContainer(containerName);
            return azContainer.ListBlobDirectoriesSegmented(maxResultsCount, blobListingDetails, currentContinuationToken, directoryPrefixName, azOpContext);
        }

        public bool Exists(AzureCloudBlobContainer container, string blobName)
        {
            try
            {
                // Uses a block blob reference; a missing blob returns false, while other service
                // errors are wrapped.
                return container.Container.GetBlockBlobReference(blobName).Exists(null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }
        }

        [Obsolete("Use AzureCloudBlobContainer.PageBlobExists directly.")]
        public bool PageBlobExists(AzureCloudBlobContainer container, string blobName)
        {
            // Forwards to the container wrapper.
            return container.PageBlobExists(blobName);
        }

        #endregion

        #region utility

        internal static string ConvertDateTimeToSnapshotString(DateTime utcDateTime)
        {
            // Formats with seven fractional digits and a literal Z under the invariant culture.
            // Kind is not checked, so the value must already be UTC. Example: 9 hours, 5 minutes
            // and 3.25 seconds prints as T09:05:03.2500000Z.
            return utcDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffff'Z'", CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
