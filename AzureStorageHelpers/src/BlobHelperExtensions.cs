using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using static AzureStorageHelpers.AzureStorageHelperLibrary;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using LoggerInterface;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Helpers that map partition keys to container names, remove orphaned or expired block blobs,
    /// and start and poll page blob copies.
    /// </summary>
    public static class BlobHelperExtensions
    {
        /// <summary>
        /// Container name is the SHA-1 of the UTF-8 input written as lowercase hex pairs joined by
        /// dashes. Equal keys always map to the same container.
        /// </summary>
        public static string ToContainerName(this string input)
        {
            SHA1CryptoServiceProvider provider = new SHA1CryptoServiceProvider();
            // SHA-1 gives 20 bytes; BitConverter writes each as two hex digits plus a dash between
            // bytes, so 20 * 2 + 19 = 59 characters. ToLower is needed because container names may
            // not contain uppercase letters.
            string result = BitConverter.ToString(provider.ComputeHash(Encoding.UTF8.GetBytes(input))).ToLower();
            Trace.DebugAssert(CallInfo.Site(), result.Length == 59, "Expect the container name to be a 59 character string. Actual length: {0}.", result.Length);
            return result;
        }

        /// <summary>
        /// Delete all the block blobs directly under the given directory in the container of the given partition.
        /// This is used to detect block blobs which are not tracked in the block blob registry.
        /// </summary>
        /// <param name="blobClient"></param>
        /// <param name="directoryName"></param>
        /// <param name="partitionKey"></param>
        /// <returns>True if succeeded</returns>
        public static bool DeleteBlockBlobsInDirectory(this BlobHelper blobClient, string directoryName, string partitionKey)
        {
            bool isSuccess = true;
            try
            {
                CloudBlobContainer container = blobClient.GetContainer(partitionKey.ToContainerName()).Container;
                CloudBlobDirectory directory = container.GetDirectoryReference(directoryName);
                // Non-flat listing returns only items directly under the directory; subdirectories
                // come back as CloudBlobDirectory items, not their contents.
                var blobList = directory.ListBlobs(useFlatBlobListing: false, blobListingDetails: BlobListingDetails.None,  requestOptions: null, operationContext: StorageHelperExtensions.GetOperationContext());
                foreach (IListBlobItem blobItem in blobList)
                {
                    // Kept outside the try so the catch can still log the name, which stays empty
                    // if the cast fails first.
                    string blobName = string.Empty;
                    try
                    {
                        // A subdirectory or page blob item fails this cast. The catch below
                        // records that as a failure for the whole call and continues with the next
                        // item.
                        CloudBlockBlob blockBlobReference = (CloudBlockBlob)blobItem;
                        blobName = blockBlobReference.Name;
                        // DeleteIfExists returns false when the blob is already gone, so a
                        // concurrent delete is neither logged nor counted as an error.
                        if(blockBlobReference.DeleteIfExists(operationContext: StorageHelperExtensions.GetOperationContext()))
                        {
                            Trace.LogInfo(CallInfo.Site(), "Orphaned blob '{0}' from container '{1}' was deleted. Blob directory was '{2}'.", blobName, partitionKey, directoryName);
                        }
                    }
                    catch (Exception ex)
                    {
                        isSuccess = false;
                        Trace.LogException(CallInfo.Site(), ex, "Exception trying to delete orphaned blob {0} in container '{1}'.", blobName, container.Name);
                    }
                }
            }
            catch (StorageException se)
            {
                isSuccess = false;
                // A missing container means there is nothing to delete, so the call counts as
                // success. Other storage errors return false and are not logged.
                if (se.GetErrorCode() == StorageServiceErrorCode.ContainerNotFound)
                {
                    isSuccess = true;
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Trace.LogException(CallInfo.Site(), ex, "Exception trying to delete orphaned blobs from directory '{0}' in container '{1}'. ", directoryName, partitionKey);
            }
            return isSuccess;
        }

        /// <summary>
        /// Unlike the delete above, this uses a flat listing, so blobs in nested subdirectories are
        /// included. It does not catch exceptions, so a missing container surfaces to the caller.
        /// </summary>
        public static List<IListBlobItem> GetBlobsInDirectory(this BlobHelper blobClient, string directoryName, string partitionKey)
        {
            CloudBlobContainer container = blobClient.GetContainer(partitionKey.ToContainerName()).Container;
            CloudBlobDirectory directory = container.GetDirectoryReference(directoryName);

            return directory.ListBlobs(useFlatBlobListing: true, blobListingDetails: BlobListingDetails.None, requestOptions: null).ToList();
        }

        /// <summary>
        /// Delete the blocks that had not been updated since the notModifiedSince timespan was passed.
        /// This is used to delete blocks that are created outside of GNV flows.
        ///
        /// 1) Caller code should not hold a write lease on the blob (retained for quite some time).
        /// 2) We skip deleting any blob under lease (even if the last modified timestamp > 3 months i.e. notModifiedSince here).
        /// </summary>
        /// <param name="blobClient"></param>
        /// <param name="containerName"></param>
        /// <param name="notModifiedSince"></param>
        /// <returns>True if succeeded</returns>
        public static bool DeleteBlockBlobsInContainer(this BlobHelper blobClient, string containerName, TimeSpan notModifiedSince)
        {
            bool isSuccess = true;
            try
            {
                CloudBlobContainer container = blobClient.GetContainer(containerName).Container;

                // Returning early on a missing container avoids listing a container that does not
                // exist, and the result is true.
                if(!container.ContainerExists())
                {
                    return isSuccess;
                }
                // Example: with notModifiedSince of 90 days, only blobs last modified more than 90
                // days before now (UTC) are candidates.
                DateTime earliestModificationDate = DateTime.UtcNow.Subtract(notModifiedSince);
                // A flat listing walks every blob in the container, not just the top level.
                foreach (IListBlobItem blobItem in container.ListBlobs(useFlatBlobListing: true, blobListingDetails: BlobListingDetails.None, requestOptions: null, operationContext: StorageHelperExtensions.GetOperationContext()))
                {
                    string blobName = string.Empty;
                    try
                    {
                        CloudBlockBlob blockBlobReference = (CloudBlockBlob)blobItem;
                        blobName = blockBlobReference.Name;
                        DateTimeOffset? blobLastModified = blockBlobReference.Properties.LastModified;
                        // A null LastModified makes this comparison false, so such blobs are never
                        // deleted. A blob with a locked lease is skipped however old it is.
                        if(blobLastModified < earliestModificationDate
                            && blockBlobReference.Properties.LeaseStatus != Microsoft.WindowsAzure.Storage.Blob.LeaseStatus.Locked)
                        {
                            if (blockBlobReference.DeleteIfExists(operationContext: StorageHelperExtensions.GetOperationContext()))
                            {
                                Trace.LogInfo(CallInfo.Site(), "Expired blob '{0}' from container '{1}' was deleted.", blobName, containerName);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        isSuccess = false;
                        Trace.LogException(CallInfo.Site(), ex, "Exception trying to delete expired blob '{0}' in container '{1}'.", blobName, containerName);
                    }
                }
            }
            catch (StorageException se)
            {
                isSuccess = false;
                if (se.GetErrorCode() == StorageServiceErrorCode.ContainerNotFound)
                {
                    isSuccess = true;
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Trace.LogException(CallInfo.Site(), ex, "Exception trying to delete expired blobs from container '{0}'.", containerName);
            }
            return isSuccess;
        }

        /// <summary>
        /// Checks if container exists or not.
        /// </summary>
        /// <param name="container"></param>
        /// <returns>Returns true if container exists,else false.</returns>
        public static bool ContainerExists(this CloudBlobContainer container)
        {
            try
            {
                OperationContext context = StorageHelperExtensions.GetOperationContext();
                return container.Exists(requestOptions: null, operationContext: context);
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }
        /// <summary>
        /// API to perform copy operation. This API emits http request to Azure to perform the copy operation.
        /// This doesn't reflects success if the copy operation is in progress. Use TrackCopyBlobRequest to track.
        /// </summary>
        /// <param name="sourceBlobSasUri"> source blob sasUri. We use sasUri to avoid access to source storage account</param>
        /// <param name="targetBlobUri">target blob uri</param>
        /// <param name="targetStorageAccount">target storage account</param>
        /// <param name="targetStorageAccountKey">target storage account key</param>
        /// <param name="sourceStorageAccountName">source storage account name</param>
        /// <param name="httpStatusCode">http status code</param>
        /// <returns></returns>
        public static CopyBlobStatus CopyBlobAsync(string sourceBlobSasUri, string targetBlobUri, AzureCloudStorageAccount targetStorageAccount,
            string targetStorageAccountKey, string sourceStorageAccountName, ref HttpStatusCode httpStatusCode)
        {
            // The only values this method returns are Pending, or Failed when StartCopy throws.
            // Callers must poll TrackCopyBlobRequest to learn the result.
            CopyBlobStatus copyBlobStatus = CopyBlobStatus.Pending;

            try
            {
                StorageCredentials clientCredential = targetStorageAccount.SclCloudStorageAccount.Credentials;
                // The source carries no credentials; access to it must come from the SAS token in
                // its URI.
                Microsoft.WindowsAzure.Storage.Blob.CloudPageBlob sourceCloudPageBlob = new Microsoft.WindowsAzure.Storage.Blob.CloudPageBlob(new Uri(sourceBlobSasUri));
                Microsoft.WindowsAzure.Storage.Blob.CloudPageBlob targetCloudPageBlob = new Microsoft.WindowsAzure.Storage.Blob.CloudPageBlob(new Uri(targetBlobUri), clientCredential);
                targetCloudPageBlob.StartCopy(sourceCloudPageBlob, null, null, null, StorageHelperExtensions.GetOperationContext());
                copyBlobStatus = CopyBlobStatus.Pending;
            }
            catch (Microsoft.WindowsAzure.Storage.StorageException se)
            {
                // httpStatusCode is only written on failure, so on Pending the caller's value is
                // left unchanged.
                httpStatusCode = StorageHelperExtensions.GetStatusCode(se);
                copyBlobStatus = CopyBlobStatus.Failed;
            }
            // Only StorageException is caught; a bad URI or a null account throws to the caller.
            Trace.DebugAssert(CallInfo.Site(), copyBlobStatus != CopyBlobStatus.Success, "CopyBlobAsync is not supposed to return success as the contract is to always report Pending even if Azure is done with the copy operation.");
            return copyBlobStatus;
        }

        /// <summary>
        /// API to perform copy operation.
        /// </summary>
        /// <param name="sourcePageBlob"></param>
        /// <param name="targetPageBlob"></param>
        /// <param name="httpStatusCode"></param>
        /// <returns></returns>
        public static CopyBlobStatus CopyBlobAsync(AzureCloudPageBlob sourcePageBlob, AzureCloudPageBlob targetPageBlob, ref HttpStatusCode httpStatusCode)
        {
            CopyBlobStatus copyBlobStatus;
            try
            {
                targetPageBlob.PageBlob.StartCopy(sourcePageBlob.PageBlob, null, null, null, StorageHelperExtensions.GetOperationContext());
                copyBlobStatus = CopyBlobStatus.Pending;

            }
            catch (Microsoft.WindowsAzure.Storage.StorageException se)
            {
                httpStatusCode = StorageHelperExtensions.GetStatusCode(se);
                copyBlobStatus = CopyBlobStatus.Failed;
            }

            Trace.DebugAssert(CallInfo.Site(), copyBlobStatus != CopyBlobStatus.Success, "CopyBlobAsync is not supposed to return success as the contract is to always report Pending even if Azure is done with the copy operation.");
            return copyBlobStatus;
        }

        /// <summary>
        /// API to gather the status (success, failed or pending) of previously issued copy operation.
        /// </summary>
        /// <param name="targetBlobUri"></param>
        /// <param name="targetStorageAccount"></param>
        /// <param name="httpStatusCode"></param>
        /// <returns></returns>
        public static CopyBlobStatus TrackCopyBlobRequest(string targetBlobUri, AzureCloudStorageAccount targetStorageAccount, ref HttpStatusCode httpStatusCode)
        {
            CopyBlobStatus copyBlobStatus = CopyBlobStatus.Pending;
            // Constructing the URI is outside the try, so a malformed targetBlobUri throws instead
            // of returning Failed.
            Microsoft.WindowsAzure.Storage.Blob.CloudPageBlob cloudPageBlob = new Microsoft.WindowsAzure.Storage.Blob.CloudPageBlob(new Uri(targetBlobUri), targetStorageAccount.SclCloudStorageAccount.Credentials);
            try
            {
                cloudPageBlob.FetchAttributes(null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException se)
            {
                copyBlobStatus = CopyBlobStatus.Failed;
                httpStatusCode = StorageHelperExtensions.GetStatusCode(se);
            }

            if (copyBlobStatus != CopyBlobStatus.Failed)
            {
                // A blob with no copy state is treated as a finished copy and reported as Success.
                CopyStatus copyStatus = CopyStatus.Success;
                if (cloudPageBlob.CopyState != null)
                {
                    copyStatus = cloudPageBlob.CopyState.Status;
                }

                // Maps CopyStatus onto CopyBlobStatus by name, ignoring case. A name with no match
                // leaves the enum default, Invalid.
                Enum.TryParse(copyStatus.ToString(), true, out copyBlobStatus);
                // Invalid is turned into Success, so this method reports only Pending, Success,
                // Failed or Aborted.
                if (copyBlobStatus == CopyBlobStatus.Invalid)
                {
                    copyBlobStatus = CopyBlobStatus.Success;
                }
            }
            return copyBlobStatus;
        }

        /// <summary>
        /// Check if page blob exists
        /// </summary>
        /// <param name="sasUri">Sas Uri of the page blob.</param>
        /// <returns></returns>
        public static bool PageBlobExists(string sasUri)
        {
            return BlobExists(new Microsoft.WindowsAzure.Storage.Blob.CloudPageBlob(new Uri(sasUri)));
        }

        /// <summary>
        /// Increment the sequence number of the page blob
        /// </summary>
        /// <param name="pageBlob"></param>
        /// <param name="accessCondition"></param>
        /// <param name="options"></param>
        /// <param name="operationContext"></param>
        public static void IncrementSequenceNumber(this AzureCloudPageBlob pageBlob,
            AccessCondition accessCondition = null,
            Microsoft.WindowsAzure.Storage.Blob.BlobRequestOptions options = null,
            OperationContext operationContext = null)
        {
            // The null is the sequence number, which the Increment action does not use.
            pageBlob.SetSequenceNumber(SequenceNumberAction.Increment, null, accessCondition: accessCondition, options: options, operationContext: operationContext);
        }

        internal static void DeleteContainer(this CloudBlobContainer container)
        {
            try
            {
                container.Delete(null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException se)
            {
                // A container, resource or account that is already gone counts as deleted, so
                // repeated calls do not throw.
                if (se.GetErrorCode() != StorageServiceErrorCode.ResourceNotFound &&
                    se.GetErrorCode() != StorageServiceErrorCode.ContainerNotFound &&
                    se.GetErrorCode() != StorageServiceErrorCode.AccountNotFound)
                {
                    throw new AzureStorageException(se);
                }
            }
        }

        private static bool BlobExists(CloudPageBlob pageBlob)
        {
            try
            {
                pageBlob.FetchAttributes(null, null, StorageHelperExtensions.GetOperationContext());
                return true;
            }
            catch (StorageException se)
            {
                // if we do not find the service or blob then return false.
                if (se.GetErrorCode() == StorageServiceErrorCode.ResourceNotFound ||
                    se.GetErrorCode() == StorageServiceErrorCode.BlobNotFound)
                {
                    return false;
                }
                else
                {
                    throw new AzureStorageException(se);
                }
            }
        }
    }
}
