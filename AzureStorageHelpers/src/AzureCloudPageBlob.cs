using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Defines a wrapper around a cloud blob object.
    /// </summary>
    public class AzureCloudPageBlob
    {
        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureCloudPageBlob"/> class.
        /// </summary>
        /// <param name="pageBlob">The source cloud page blob.</param>
        internal AzureCloudPageBlob(CloudPageBlob pageBlob)
        {
            PageBlob = pageBlob;
        }

        #endregion constructors

        #region properties

        /// <summary>
        /// Gets the page blob URI.
        /// </summary>
        /// <value>The page blob URI.</value>
        public Uri Uri
        {
            get { return PageBlob.Uri; }
        }

        /// <summary>
        /// Gets the page blob absolute URI.
        /// </summary>
        /// <value>The page blob absolute URI.</value>
        public string AbsoluteUri
        {
            get { return Uri.AbsoluteUri; }
        }

        /// <summary>
        /// Gets the blob's snapshot time.
        /// </summary>
        /// <value>The blob's snapshot time.</value>
        public DateTime? SnapshotTime
        {
            get
            {
                // The value is converted to UTC; a null value means this reference is the base
                // blob, not a snapshot.
                return PageBlob.SnapshotTime.HasValue
                    ? PageBlob.SnapshotTime.Value.UtcDateTime
                    : (DateTime?)null;
            }
        }

        /// <summary>
        /// Gets the page blob size.
        /// </summary>
        /// <value>The page blob size.</value>
        public long Length
        {
            // The value is 0 until attributes are fetched or a listing or create fills it in.
            get { return PageBlob.Properties.Length; }
        }

        /// <summary>
        /// Gets the page blob name.
        /// </summary>
        /// <value>The page blob name.</value>
        public string Name
        {
            get { return PageBlob.Name; }
        }

        /// <summary>
        /// Gets a value indicating whether blob is free for lease.
        /// </summary>
        /// <value><c>true</c> if blob is free; otherwise, <c>false</c>.</value>
        public bool IsBlobFree
        {
            get
            {
                // Reflects the last fetched properties and does not query the service; run
                // FetchAttributes first for a current answer.
                return PageBlob.Properties.LeaseState == LeaseState.Available;
            }
        }

        /// <summary>
        /// Gets blob's ETag.
        /// </summary>
        /// <value>The blob's ETag.</value>
        public string ETag
        {
            get
            {
                return PageBlob.Properties.ETag;
            }
        }

        /// <summary>
        /// Gets a blob's last modified utc.
        /// </summary>
        /// <value>The last modified utc.</value>
        public DateTime LastModifiedUtc
        {
            get
            {
                // Throws InvalidOperationException when LastModified is unset, for example on a
                // reference whose attributes were never fetched.
                return PageBlob.Properties.LastModified.Value.UtcDateTime;
            }
        }

        /// <summary>
        /// Gets a URI to the blob snapshot.
        /// </summary>
        /// <value>The snapshot qualified URI.</value>
        public Uri SnapshotQualifiedUri
        {
            get
            {
                return PageBlob.SnapshotQualifiedUri;
            }
        }

        /// <summary>
        /// Gets dictionary of blob's metadata key-value pairs.
        /// </summary>
        /// <value>The metadata.</value>
        public IDictionary<string, string> Metadata
        {
            get
            {
                return PageBlob.Metadata;
            }
        }

        /// <summary>
        /// 
        /// Gets the page blob sequence number that represents how many 
        /// times a page blob has been modified.
        /// 
        /// Every time a page blob is modified, except for when modified 
        /// due to a copy operation, its sequence number gets updated. 
        /// The sequence number can only be modified using the methods provided explicitly for dealing with it.
        /// 
        /// </summary>
        public Int64 SequenceNumber
        {
            get
            {
                // A sequence number that was never fetched reads as 0 and looks the same as a real
                // value of 0.
                return PageBlob.Properties.PageBlobSequenceNumber.HasValue ? PageBlob.Properties.PageBlobSequenceNumber.Value : 0;                                           
            }
        }


        #endregion properties

        #region internal properties

        /// <summary>
        /// Gets the cloud page blob object.
        /// </summary>
        internal CloudPageBlob PageBlob { get; private set; }

        #endregion internal properties

        #region methods

        /// <summary>
        /// Gets a shared access signature (SAS) URI on a snapshot of the blob.
        /// </summary>
        /// <param name="blobUri">The full blob URI string</param>
        /// <param name="snapshotTimeStamp">The date time when the snapshot was taken.</param>
        /// <param name="expiresIn">The TimeSpan which defines how long</param>
        /// <returns>The SAS URI which provides the read access to the snapshot.</returns>
        public string GetSnapshotSasUri(string blobUri, DateTime snapshotTimeStamp, TimeSpan expiresIn)
        {
            // The token is signed for the base blob. The snapshot parameter is appended after it,
            // so the same token gives read access to the snapshot.
            var sasToken = PageBlob.GetSharedAccessSignature(new SharedAccessBlobPolicy
            {
                SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-5),
                SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(expiresIn.TotalMinutes),
                Permissions = SharedAccessBlobPermissions.Read
            });

            // blobUri should carry no query string, since the token begins with "?". The Uri round
            // trip normalises escaping before the snapshot parameter is added.
            return new Uri(blobUri + sasToken).AbsoluteUri + "&snapshot=" + BlobHelper.ConvertDateTimeToSnapshotString(snapshotTimeStamp);
        }

        /// <summary>
        /// Gets a shared access signature (SAS) URI that points to the blob.
        /// </summary>
        /// <param name="expiresIn">The expiration time of SAS URI relative to now.</param>
        /// <param name="blobPermissions">The permission being granted by SAS URI.</param>
        /// <returns>The SAS URI.</returns>
        public string GetSasUri(TimeSpan expiresIn, BlobPermissions blobPermissions)
        {
            return PageBlob.Uri?.ToString() + GetSasToken(expiresIn, blobPermissions);
        }

        /// <summary>
        /// Gets the shared access signature (SAS) token of a blob.
        /// </summary>
        /// <param name="expiresIn">The expiration time of SAS token relative to now.</param>
        /// <param name="blobPermissions">The permission being granted by SAS token.</param>
        /// <returns>The SAS token.</returns>
        public string GetSasToken(TimeSpan expiresIn, BlobPermissions blobPermissions)
        {
            SharedAccessBlobPermissions saccBlobsPerm = BlobHelper.GetSasPermissions(blobPermissions);

            return PageBlob.GetSharedAccessSignature(new SharedAccessBlobPolicy
            {
                SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-5), // backdate start time because of clock drift/differences between client and server
                SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(expiresIn.TotalMinutes),
                Permissions = saccBlobsPerm
            });
        }

        /// <summary>
        /// Populates a blob's properties.
        /// </summary>
        public void FetchAttributes()
        {
            try
            {
                PageBlob.FetchAttributes(null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch(StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        /// Updates blob with modified metadata.
        /// </summary>
        /// <param name="eTag">E tag.</param>
        public void UpdateMetadata(string eTag = null)
        {
            try
            {
                // With no eTag, SetMetadata overwrites unconditionally. With an eTag, a concurrent
                // change makes the call fail with precondition-failed.
                AccessCondition condition = null;

                if (eTag != null)
                {
                    condition = AccessCondition.GenerateIfMatchCondition(eTag);
                }

                PageBlob.SetMetadata(condition, null, StorageHelperExtensions.GetOperationContext());
            }
            catch(StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        /// Updates blob with modified metadata in an async way.
        /// </summary>
        /// <param name="eTag">E tag.</param>
        /// <returns>Task.</returns>
        public Task UpdateMetadataAsync(string eTag = null)
        {
            // The catch only covers exceptions thrown while the call starts. Failures raised when
            // the returned Task runs are not wrapped here, and they reach the awaiting caller as
            // StorageException.
            try
            {
                AccessCondition condition = null;

                if (eTag != null)
                {
                    condition = AccessCondition.GenerateIfMatchCondition(eTag);
                }

                return PageBlob.SetMetadataAsync(condition, null, StorageHelperExtensions.GetOperationContext());
            }
            catch(StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        /// Updates blob with modified metadata.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="value">Value.</param>
        /// <param name="eTag">E tag.</param>
        public void UpdateMetadata(string key, string value, string eTag = null)
        {
            // This also sends every other pending local change to Metadata. Keys not in the local
            // dictionary are removed from the blob, so fetch attributes first if you need to keep
            // them.
            PageBlob.Metadata[key] = value;

            UpdateMetadata(eTag);
        }

        /// <summary>
        /// Updates blob with modified metadata in an async way.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="value">Value.</param>
        /// <param name="eTag">E tag.</param>
        /// <returns>Task.</returns>
        public Task UpdateMetadataAsync(string key, string value, string eTag = null)
        {
            PageBlob.Metadata[key] = value;

            return UpdateMetadataAsync(eTag);
        }

        /// <summary>
        /// Writes a range of pages to a page blob.
        /// </summary>
        /// <param name="pageData">A stream providing the page data.</param>
        /// <param name="startOffset">The offset at which to begin writing, in bytes. The offset must be a multiple of 512.</param>
        /// <param name="contentMD5">An optional hash value that will be used to set the <see cref="P:Microsoft.WindowsAzure.Storage.Blob.CloudPageBlob.Properties" /> property on the page blob.</param>
        /// <param name="accessCondition">An <see cref="T:Microsoft.WindowsAzure.Storage.AccessCondition" /> object that represents the condition that must be met in order for the request to proceed.</param>
        /// <param name="operationContext">An <see cref="T:Microsoft.WindowsAzure.Storage.OperationContext" /> object for tracking the current operation.</param>
        public void WritePages(Stream pageData, long startOffset, string contentMD5 = null, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            try
            {
                if (operationContext == null)
                {
                    operationContext = StorageHelperExtensions.GetOperationContext();
                }

                // pageData length and startOffset must both be multiple of 512, e.g. 1024 bytes at
                // offset 512 covers pages 1 and 2.
                PageBlob.WritePages(pageData, startOffset, contentMD5, accessCondition, options, operationContext);
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        ///  Copies blob content to byte array.
        /// </summary>
        /// <param name="target">The target byte array.</param>
        /// <param name="index">The index.</param>
        /// <param name="blobOffset">The blob offset.</param>
        /// <param name="length">The length.</param>
        /// <param name="accessCondition">An AccessCondition object that represents the condition that must be met in order for the request to proceed.</param>
        /// <param name="options">A BlobRequestOptions object that specifies additional options for the request.</param>
        /// <param name="operationContext">An OperationContext object for tracking the current operation.</param>
        public int DownloadRangeToByteArray(byte[] target, int index,
            long? blobOffset, long? length, AccessCondition accessCondition = null, BlobRequestOptions options = null,
            OperationContext operationContext = null)
        {
            try
            {
                if (operationContext == null)
                {
                    operationContext = StorageHelperExtensions.GetOperationContext();
                }

                if (options == null)
                {
                    options = new BlobRequestOptions();
                }

                // This overwrites any MD5 setting the caller passed, and it changes the caller's
                // options object. A range read cannot be checked against the MD5 of the whole
                // blob.
                options.DisableContentMD5Validation = true;

                // Returns the number of bytes read into target from index on; target must have
                // room for them.
                return PageBlob.DownloadRangeToByteArray(target, index, blobOffset, length, accessCondition, options,
                    operationContext);
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        ///  Copies blob content to byte array in an async way.
        /// </summary>
        /// <param name="target">The target byte array.</param>
        /// <param name="index">The index.</param>
        /// <param name="blobOffset">The blob offset.</param>
        /// <param name="length">The length.</param>
        /// <param name="accessCondition">An AccessCondition object that represents the condition that must be met in order for the request to proceed.</param>
        /// <param name="options">A BlobRequestOptions object that specifies additional options for the request.</param>
        /// <param name="operationContext">An OperationContext object for tracking the current operation.</param>
        /// <returns>Number of bytes download.</returns>
        public async Task<int> DownloadRangeToByteArrayAsync(byte[] target, int index,
            long? blobOffset, long? length, AccessCondition accessCondition = null, BlobRequestOptions options = null,
            OperationContext operationContext = null)
        {
            try
            {
                if (operationContext == null)
                {
                    operationContext = StorageHelperExtensions.GetOperationContext();
                }

                if (options == null)
                {
                    options = new BlobRequestOptions();
                }

                options.DisableContentMD5Validation = true;

                return await PageBlob.DownloadRangeToByteArrayAsync(target, index, blobOffset, length, accessCondition, options,
                    operationContext);
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        /// Downloads the contents of a blob to a stream in an async way.
        /// </summary>
        /// <param name="ms">The memory stream.</param>
        /// <param name="maxExecutionTime">The max execution time.</param>
        public async Task DownloadBlobToStreamAsync(Stream ms, TimeSpan? maxExecutionTime = null)
        {
            // When maxExecutionTime is null there is no overall time limit beyond the library's
            // defaults.
            var options = new BlobRequestOptions
            {
                // Exponential retry.
                RetryPolicy = new ExponentialRetry(),

                // Max time to spend on the request as well as all retries.
                // If the request is not able to succeed within this time, it will be aborted.
                MaximumExecutionTime = maxExecutionTime,

                // Allow the stream to be partially downloaded - we are using MD5 checksum, which
                // cause entire stream to be downloaded and resulting in max execution timeout for
                // large files.
                DisableContentMD5Validation = true
            };

            try
            {
                await
                    PageBlob.DownloadToStreamAsync(ms, null,
                        options, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        /// Gets the page ranges difference of the blob.
        /// </summary>
        /// <param name="previousSnapshotTime">The snapshot time.</param>
        /// <param name="offset">The starting offset.</param>
        /// <param name="length">The length.</param>
        /// <param name="accessCondition">An AccessCondition object that represents the condition that must be met in order for the request to proceed.</param>
        /// <param name="operationContext">An OperationContext object for tracking the current operation.</param>
        /// <returns>List of page blob diff ranges.</returns>
        public List<AzurePageDiffRange> GetPageRangesDiff(DateTimeOffset previousSnapshotTime,
            long? offset = null, long? length = null, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            List<AzurePageDiffRange> ranges = new List<AzurePageDiffRange>();

            try
            {
                if (operationContext == null)
                {
                    operationContext = StorageHelperExtensions.GetOperationContext();
                }

                // Lists only ranges changed since the given snapshot, including cleared ranges,
                // each marked by a flag on the diff range.
                ranges =
                    PageBlob.GetPageRangesDiff(previousSnapshotTime, offset, length, accessCondition,
                        options, operationContext)
                        .ToList().ConvertAll(x => new AzurePageDiffRange(x));
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }

            return ranges;
        }

        /// <summary>
        /// Resizes the specified size.
        /// </summary>
        /// <param name="size">The size.</param>
        public void Resize(long size)
        {
            try
            {
                // Shrinking the blob drops any pages past the new size. The size must be a
                // multiple of 512.
                PageBlob.Resize(size, null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        /// <summary>
        /// Gets the page ranges of the blob.
        /// </summary>
        /// <param name="offset">The starting offset.</param>
        /// <param name="length">The length.</param>
        /// <param name="accessCondition">An AccessCondition object that represents the condition that must be met in order for the request to proceed.</param>
        /// <param name="operationContext">An OperationContext object for tracking the current operation.</param>
        /// <returns>Lidt of page blob ranges.</returns>
        public List<AzurePageRange> GetPageRanges(
            long? offset = null, long? length = null, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
            {
            List<AzurePageRange> ranges = new List<AzurePageRange>();

            try
            {
                if (operationContext == null)
                {
                    operationContext = StorageHelperExtensions.GetOperationContext();
                }

                ranges =
                    PageBlob.GetPageRanges(offset, length, accessCondition,
                        options, operationContext)
                        .ToList().ConvertAll(x => new AzurePageRange(x));
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }

            return ranges;
        }

        /// <summary>
        /// Sets the blob's sequence number.
        /// </summary>
        /// <param name="sequenceNumberAction">A SequenceNumberAction enumeration value that indicates how the service should modify the blob's sequence number.</param>
        /// <param name="sequenceNumber">The blob's sequence number. This parameter is ignored for the SequenceNumberAction.Increment value.</param>
        /// <param name="accessCondition">An AccessCondition object that represents the condition that must be met in order for the request to proceed.</param>
        /// <param name="options">A BlobRequestOptions object that specifies additional options for the request.</param>
        /// <param name="operationContext">An OperationContext object for tracking the current operation.</param>
        /// <exception cref="AzureStorageException"></exception>
        /// <seealso cref="https://docs.microsoft.com/en-us/dotnet/api/microsoft.windowsazure.storage.blob.sequencenumberaction"/>

        public void SetSequenceNumber(SequenceNumberAction sequenceNumberAction,
                                      long? sequenceNumber = null,
                                      AccessCondition accessCondition = null,
                                      BlobRequestOptions options = null,
                                      OperationContext operationContext = null)
        {
            // The context is resolved before the try block; the helper is assumed not to throw
            // StorageException.
            operationContext = operationContext ?? StorageHelperExtensions.GetOperationContext();

            try
            {
                PageBlob.SetSequenceNumber(sequenceNumberAction, sequenceNumber, accessCondition, options, operationContext);
            }
            catch (StorageException ex)
            {
                throw new AzureStorageException(ex);
            }
        }

        #endregion methods
    }
}
