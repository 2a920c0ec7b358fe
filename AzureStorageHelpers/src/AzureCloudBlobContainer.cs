using System;
using System.Collections.Generic;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Rest;
using System.IO;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Wraps a container reference; the wrapped object is created only inside this library and is
    /// never replaced after construction.
    /// </summary>
    public class AzureCloudBlobContainer
    {
        internal AzureCloudBlobContainer(CloudBlobContainer container)
        {
            Container = container;
        }

        public Uri Uri
        {
            get { return Container.Uri; }
        }
        /// <summary>
        /// Retrieve if container exists.
        /// </summary>
        public bool Exists
        {
            get
            {
                // Each read of this property makes a request to the service, so read it once and
                // reuse the result.
                return Container.ContainerExists();
            }
        }

        public String Name
        {
            get
            {
                return Container.Name;
            }
        }

        public int BlobsCount
        {
            get
            {
                // ListBlobs is lazy and pages through the whole container as Count walks it, so
                // the cost grows with the number of blobs and every read repeats the listing.
                var blobItems = Container.ListBlobs();
                // The default listing is not flat, so virtual directories count as single items
                // alongside blobs at the top level; this is not a total of all blobs.
                return blobItems.Count();
            }
        }

        internal CloudBlobContainer Container { get; private set; }

        /// <summary>
        /// Writes a stored access policy to the container and returns a signature that refers to it
        /// by name.
        /// </summary>
        public string GetSharedAccessSignature(string groupPolicyIdentifier, TimeSpan expiresIn, BlobPermissions blobAccessPermissions = BlobPermissions.Read)
        {
            SharedAccessBlobPermissions saccBlobsPerm = BlobHelper.GetSasPermissions(blobAccessPermissions);

            // The new permissions object holds only this one policy, and SetPermissions replaces
            // the container's whole set, so any other stored policies are removed and public
            // access is turned off.
            BlobContainerPermissions permissions = new BlobContainerPermissions();
            // Adding an identifier that is already in the dictionary throws, but the collection
            // starts empty here, so one call never hits a duplicate.
            permissions.SharedAccessPolicies.Add(groupPolicyIdentifier, new SharedAccessBlobPolicy()
            {
                SharedAccessStartTime = DateTime.UtcNow,
                SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(expiresIn.TotalMinutes),
                Permissions = saccBlobsPerm
            });

            permissions.PublicAccess = BlobContainerPublicAccessType.Off;

            Container.SetPermissions(permissions);

            // The empty ad hoc policy leaves start, expiry and permissions to the stored policy
            // named by the identifier.
            return Container.GetSharedAccessSignature(new SharedAccessBlobPolicy(), groupPolicyIdentifier);
        }

        public string GetSasUri(TimeSpan expiresIn, BlobPermissions blobPermissions)
        {
            // If Uri is null, the null-conditional gives null, and string concatenation turns that
            // into an empty string, so the result is just the token.
            return Container.Uri?.ToString() + GetSasToken(expiresIn, blobPermissions);
        }

        /// <summary>
        /// Ad hoc signature with no stored policy. No start time is set, so it is valid from issue
        /// until the expiry, e.g. a 30 minute span ends 30 minutes after UtcNow.
        /// </summary>
        public string GetSasToken(TimeSpan expiresIn, BlobPermissions blobPermissions)
        {
            SharedAccessBlobPermissions saccBlobsPerm = BlobHelper.GetSasPermissions(blobPermissions);

            return Container.GetSharedAccessSignature(new SharedAccessBlobPolicy
            {
                SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(expiresIn.TotalMinutes),
                Permissions = saccBlobsPerm
            });
        }

        /// <summary>
        /// Retrieve a blob reference without checking if it exists.
        /// </summary>
        /// <param name="blobName">Name of the blob</param>
        /// <returns></returns>
        public AzureCloudPageBlob GetPageBlob(string blobName)
        {
            // No request is made; the blob may not exist until it is created or written.
            return new AzureCloudPageBlob(Container.GetPageBlobReference(blobName));
        }

        public AzureCloudBlob GetBlockBlob(string blobName)
        {
            return new AzureCloudBlob(Container.GetBlockBlobReference(blobName));
        }

        /// <summary>
        /// CreateOrReplace empties any existing append blob of the same name.
        /// </summary>
        public AzureCloudAppendBlob CreateAppendBlob(string blobName)
        {
            var appendBlob = Container.GetAppendBlobReference(blobName);
            appendBlob.CreateOrReplace();
            return new AzureCloudAppendBlob(appendBlob);
        }

        public AzureCloudAppendBlob GetAppendBlob(string blobName)
        {
            return new AzureCloudAppendBlob(Container.GetAppendBlobReference(blobName));
        }

        /// <summary>
        /// Lists all the page blobs, reading segment after segment.
        /// </summary>
        public List<AzureCloudPageBlob> ListPageBlobs(BlobListingDetails blobListingDetails = BlobListingDetails.Snapshots,
            string blobPrefixName = null, AzureStorageOperationContext azOpContext = null)
        {
            var blobs = new List<AzureCloudPageBlob>();
            BlobContinuationToken token = null;
            do
            {
                var segment = ListPageBlobsSegmented(5000, blobListingDetails, token, blobPrefixName, azOpContext);
                blobs.AddRange(segment.BlobList);
                token = segment.ContinuationToken;
            }
            while (token != null);

            return blobs;
        }

        /// <summary>
        /// Lists all the blobs
        /// </summary>
        /// <param name="maxResultsCount">Maximum number of blobs to fetch per iteration. Max value is 5000.</param>
        /// <param name="blobListingDetails">Indicates which blob properties are to be populated. By default, properties of a blob are returned as the listing method is Flat. Change this parameter value to download adding Meta Data, Snapshots and Copy State for blobs.</param>
        /// <param name="currentContinuationToken">Continuation token from the result of a previous List Blob Files Segmented operation.</param>
        /// <param name="blobPrefixName">Blob Prefix name to list blobs with the prefix name.</param>
        /// <returns>AzurePageBlobResultSegment - return contains the number of results returned, and if the listing is incomplete, a continuation token which can be used to fetch the remaining results.</returns>
        public AzurePageBlobResultSegment ListPageBlobsSegmented(int maxResultsCount, BlobListingDetails blobListingDetails = BlobListingDetails.Snapshots,
            BlobContinuationToken currentContinuationToken = null,
            string blobPrefixName = null, AzureStorageOperationContext azOpContext = null)
        {
            // The operation context used for one listing call is also the one passed to the
            // caller's retry hook.
            try
            {
                var operatonContext = StorageHelperExtensions.GetOperationContext();

                if (azOpContext != null && azOpContext.Retrying != null)
                {
                    // A fresh context is made on each call, so the handler attached here is never
                    // attached twice and never leaks across calls.
                    operatonContext.Retrying += (sender, args) => azOpContext.Retrying();
                }

                // Passing true asks for a flat listing: blobs in every subfolder come back and no
                // directory entries appear.
                return new AzurePageBlobResultSegment(Container.ListBlobsSegmented(blobPrefixName, true,
                    blobListingDetails, maxResultsCount, currentContinuationToken, null, operatonContext));
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        /// Lists all the blobs
        /// </summary>
        /// <param name="maxResultsCount">Maximum number of blobs to fetch per iteration. Max value is 5000.</param>
        /// <param name="blobListingDetails">Indicates which blob properties are to be populated. By default, properties of a blob are returned as the listing method is Flat. Change this parameter value to download adding Meta Data, Snapshots and Copy State for blobs.</param>
        /// <param name="currentContinuationToken">Continuation token from the result of a previous List Blob Files Segmented operation.</param>
        /// <param name="blobPrefixName">Blob Prefix name to list blobs with the prefix name.</param>
        /// <returns>AzureBlockBlobResultSegment - return contains the number of results returned, and if the listing is incomplete, a continuation token which can be used to fetch the remaining results.</returns>
        public AzureBlockBlobResultSegment ListBlockBlobsSegmented(int maxResultsCount, BlobListingDetails blobListingDetails = BlobListingDetails.Snapshots,
            BlobContinuationToken currentContinuationToken = null,
            string blobPrefixName = null, AzureStorageOperationContext azOpContext = null)
        {
            try
            {
                var operatonContext = StorageHelperExtensions.GetOperationContext();

                if (azOpContext != null && azOpContext.Retrying != null)
                {
                    operatonContext.Retrying += (sender, args) => azOpContext.Retrying();
                }

                // Same flat listing as ListPageBlobsSegmented. Block, page and append blobs all
                // come back; the segment wrapper decides what it keeps.
                return new AzureBlockBlobResultSegment(Container.ListBlobsSegmented(blobPrefixName, true,
                    blobListingDetails, maxResultsCount, currentContinuationToken, null, operatonContext));
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        /// Lists the blob directories.
        /// </summary>
        /// <param name="maxResultsCount">The max count of results limited to 5000.</param>
        /// <param name="blobListingDetails">The listing details.</param>
        /// <param name="currentContinuationToken">The current continuation token.</param>
        /// <param name="directoryPrefixName">Name of the directory prefix.</param>
        /// <param name="azOpContext">The az operation context.</param>
        /// <returns>AzureBlobDirectoryResultSegment - return contains the number of results returned, and if the listing is incomplete, a continuation token which can be used to fetch the remaining results.</returns>
        /// <exception cref="AzureStorageException"></exception>
        public AzureBlobDirectoryResultSegment ListBlobDirectoriesSegmented(int maxResultsCount, BlobListingDetails blobListingDetails = BlobListingDetails.None,
            BlobContinuationToken currentContinuationToken = null,
            string directoryPrefixName = null, AzureStorageOperationContext azOpContext = null)
        {
            try
            {
                var operatonContext = StorageHelperExtensions.GetOperationContext();

                if (azOpContext != null && azOpContext.Retrying != null)
                {
                    operatonContext.Retrying += (sender, args) => azOpContext.Retrying();
                }

                // Passing false asks for a hierarchical listing, so the service returns directory
                // prefixes at this level along with blobs.
                return new AzureBlobDirectoryResultSegment(Container.ListBlobsSegmented(directoryPrefixName, false,
                    blobListingDetails, maxResultsCount, currentContinuationToken, null, operatonContext));
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        /// The page blob size must be a multiple of 512 bytes, and the data written must fit inside
        /// it.
        /// </summary>
        public AzureCloudPageBlob CreatePageBlob(string blobName, long blobSize,
            byte[] data = null, bool overwrite = true,
            IDictionary<string, string> metadata = null)
        {
            var blob = Container.GetPageBlobReference(blobName);

            // Metadata goes on the local reference before Create so it is sent with the create
            // request.
            if (metadata != null)
            {
                foreach (var key in metadata.Keys)
                {
                    blob.Metadata[key] = metadata[key];
                }
            }

            try
            {
                AccessCondition accessCondition = null;
                // When overwrite is false, an existing blob makes Create fail and the error is
                // rethrown as AzureStorageException.
                if (!overwrite)
                {
                    accessCondition = AccessCondition.GenerateIfNotExistsCondition();
                }

                blob.Create(blobSize, accessCondition, null, null);

                // The create and the data write are separate requests. If WritePages fails, the
                // blob is left created at full size with its pages unwritten.
                if (data != null)
                {
                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        // Writes from offset 0; the data length must be a multiple of 512.
                        blob.WritePages(ms, 0,
                            null, null,
                            null, StorageHelperExtensions.GetOperationContext());
                    }
                }
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }

            return new AzureCloudPageBlob(blob);
        }

        public AzureCloudBlob CreateBlockBlob(string blobName, byte[] data,
            bool overwrite = true,
            IDictionary<string, string> metadata = null)
        {
            // A null array gives length 0 here, but the overload below throws
            // ArgumentNullException for null before anything is uploaded.
            return CreateBlockBlob(blobName, data, 0, data == null ? 0 : data.Length, overwrite, metadata);
        }

        public AzureCloudBlob CreateBlockBlob(string blobName, byte[] data, int index, int length,
            bool overwrite = true,
            IDictionary<string, string> metadata = null)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data", "Cannot create an empty block blob.");
            }

            var blob = Container.GetBlockBlobReference(blobName);

            if (metadata != null)
            {
                foreach (var key in metadata.Keys)
                {
                    blob.Metadata[key] = metadata[key];
                }
            }

            // A null condition means an unconditional upload that replaces any existing blob.
            var accessCondition = overwrite ? null : AccessCondition.GenerateIfNotExistsCondition();

            try
            {
                // Uploads only data[index .. index+length); a zero length still creates an empty
                // blob.
                blob.UploadFromByteArray(data, index, length, accessCondition, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }

            return new AzureCloudBlob(blob);
        }


        /// <summary>
        /// Deletes the blob and all its snapshots
        /// </summary>
        /// <param name="blobName"></param>
        public void DeletePageBlobAndSnapshots(string blobName)
        {
            try
            {
                // Nothing happens when the blob is missing. When it exists, its snapshots are
                // deleted along with it; without IncludeSnapshots a blob that has snapshots cannot
                // be deleted.
                Container.GetPageBlobReference(blobName).DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots,
                   null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        /// Deletes the blob and all its snapshots asynchronously
        /// </summary>
        /// <param name="blobName"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public async Task DeletePageBlobAndSnapshotsAsync(string blobName, BlobRequestOptions options)
        {
            try
            {
                // Options from the caller apply here, unlike the synchronous overload, which uses
                // the defaults.
                await Container.GetPageBlobReference(blobName).DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots,
                   null, options, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        public bool PageBlobExists(string blobName)
        {
            try
            {
                var blob = Container.GetPageBlobReference(blobName);
                // A missing blob returns false; only other service failures throw.
                return blob.Exists(null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        /// Deletes the blob and all its snapshots
        /// </summary>
        /// <param name="blobName"></param>
        public void DeleteBlockBlobAndSnapshots(string blobName)
        {
            try
            {
                Container.GetBlockBlobReference(blobName).DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots,
                   null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        /// Deletes the blob and all its snapshots asynchronously
        /// </summary>
        /// <param name="blobName"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public async Task DeleteBlockBlobAndSnapshotsAsync(string blobName, BlobRequestOptions options)
        {
            try
            {
                await Container.GetBlockBlobReference(blobName).DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots,
                   null, options, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        public bool BlockBlobExists(string blobName)
        {
            try
            {
                var blob = Container.GetBlockBlobReference(blobName);
                return blob.Exists(null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }
    }
}
