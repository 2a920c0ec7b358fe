using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace AzureStorageHelpers
{
    /// <summary>
    /// This class wraps CloudBlob & CloudBlockBlob class (https://msdn.microsoft.com/en-us/library/microsoft.windowsazure.storage.blob.cloudblob.aspx)
    /// </summary>
    public class AzureCloudBlob
    {
        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="blob">A CloudBlockBlob instance.</param>
        internal AzureCloudBlob(CloudBlockBlob blob)
        {
            // Wraps a block blob. The cached properties such as Length, ETag and LastModifiedUtc
            // hold values only after attributes have been fetched; LastModifiedUtc throws if none
            // was loaded.
            this.Blob = blob;
        }

        /// <summary>
        /// The Uri for the blob.
        /// </summary>
        public Uri Uri { get { return this.Blob.Uri; } }

        /// <summary>
        /// The absolute Uri for the blob.
        /// </summary>
        public string AbsoluteUri
        {
            get
            {
                // Builds the snapshot query by hand from the UTC snapshot time instead of using
                // the library's snapshot-qualified URI.
                return (SnapshotTime != null) ? Uri.AbsoluteUri + "?snapshot=" + BlobHelper.ConvertDateTimeToSnapshotString((DateTime)SnapshotTime) : Uri.AbsoluteUri;
            }
        }

        /// <summary>
        /// The blob's snapshot timestamp in UTC.
        /// </summary>
        public DateTime? SnapshotTime
        { 
            get
            {
                return this.Blob.SnapshotTime != null ? (DateTime?)this.Blob.SnapshotTime.Value.UtcDateTime : null;
            } 
        }

        /// <summary>
        /// The size of the blob.
        /// </summary>
        public long Length { get { return this.Blob.Properties.Length; } }

        /// <summary>
        /// The name of the blob.
        /// </summary>
        public string Name { get { return this.Blob.Name; } }

        /// <summary>
        /// The blob's ETag.
        /// </summary>
        public string ETag { get { return this.Blob.Properties.ETag; } }

        /// <summary>
        /// The DateTime of the last time the blob was modified.
        /// </summary>
        public DateTime LastModifiedUtc { get { return this.Blob.Properties.LastModified.Value.UtcDateTime; } }

        /// <summary>
        /// A collection of name-value pairs defining the metadata of the blob.
        /// </summary>
        public IDictionary<string, string> Metadata { get { return this.Blob.Metadata; } }

        internal CloudBlockBlob Blob { get; private set; }

        /// <summary>
        /// Populates a blob's metadata with the system properties and user-defined metadata.
        /// </summary>
        public void FetchAttributes()
        {
            try
            {
                this.Blob.FetchAttributes(null, null, null);
            }
            catch (StorageException se)
            {
                throw new AzureStorageException(se);
            }
        }

        /// <summary>
        /// Asynchronous call - Populates a blob's metadata with the system properties and user-defined metadata.
        /// </summary>
        public async Task FetchAttributesAsync()
        {
            try
            {
                await this.Blob.FetchAttributesAsync();
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }
        }

        /// <summary>
        /// Returns blob's URI with SAS.
        /// </summary>
        /// <param name="expiresIn">SAS permissions will expire in this amount of time.</param>
        /// <param name="blobPermissions">SAS permissions</param>
        /// <returns></returns>
        public string GetSasUri(TimeSpan expiresIn, BlobPermissions blobPermissions)
        {
            SharedAccessBlobPermissions sasPermissions = BlobHelper.GetSasPermissions(blobPermissions);

            // The start time is set five minutes back to allow for clock skew between this machine
            // and the service.
            SharedAccessBlobPolicy sasConstraints = new SharedAccessBlobPolicy
            {
                SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-5),
                SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(expiresIn.TotalMinutes),
                Permissions = sasPermissions
            };

            string sasBlobUri = Blob.GetSharedAccessSignature(sasConstraints);
            return Blob.Uri?.ToString() + sasBlobUri;
        }

        /// <summary>
        /// Downloads a range of bytes from a blob to a byte array.
        /// </summary>
        /// <param name="target">The target byte array.</param>
        /// <param name="index">Offset in the buffer at which to begin writing data.</param>
        /// <param name="blobOffset">Start offset within the blob to download. If the blob is a block blob, the offset is relative to the start of the committed block list and not related to any one individual block.</param>
        /// <param name="length">The number of bytes to download.</param>
        /// <param name="accessCondition">An AccessCondition object that represents the access conditions for the blob to download. 
        /// If null, no condition is used.</param>
        /// <param name="options">An object that specifies additional options for the request.</param>
        /// <param name="operationContext">An OperationContext object that represents the context for the current operation. 
        /// Specify a valid OperationContext to retrieve response metadata for the specified operation, 
        /// or null to use a new instance of the OperationContext.</param>
        /// <returns></returns>
        public int DownloadRangeToByteArray(byte[] target,
                                                            int index,
                                                            long? blobOffset,
                                                            long? length,
                                                            AccessCondition accessCondition = null,
                                                            BlobRequestOptions options = null,
                                                            OperationContext operationContext = null)
        {
            try
            {
                // Missing context and options are filled in so the MD5 setting below can always be
                // applied.
                if (operationContext == null)
                {
                    operationContext = StorageHelperExtensions.GetOperationContext();
                }

                if (options == null)
                {
                    options = new BlobRequestOptions();
                }

                // This also changes an options object passed in by the caller, not just a copy of
                // it.
                options.DisableContentMD5Validation = true;
                return this.Blob.DownloadRangeToByteArray(target, index, blobOffset, length, accessCondition, options, operationContext);
            }
            catch (StorageException se)
            {
                throw new AzureStorageException(se);
            }
        }

        /// <summary>
        /// Sets the blob's metadata. /// Updates the blob's ETag and last-modified time. 
        /// Note that values in the metadata which are not in standard string format will cause an error.
        /// </summary>
        /// <param name="eTag"></param>
        public void UpdateMetadata(string eTag = null)
        {
            try
            {
                AccessCondition accessCondition = null;
                // With an ETag given, the write goes through only if the blob has not changed
                // since; otherwise the service returns 412, which is wrapped in
                // AzureStorageException.
                if (eTag != null)
                {
                    accessCondition = AccessCondition.GenerateIfMatchCondition(eTag);
                }

                this.Blob.SetMetadata(accessCondition, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException se)
            {
                throw new AzureStorageException(se);
            }
        }

        /// <summary>
        /// Sets the blob's metadata. /// Updates the blob's ETag and last-modified time. 
        /// Note that values in the metadata which are not in standard string format will cause an error.
        /// </summary>
        /// <param name="key">The metadata key.</param>
        /// <param name="value">The metadata value.</param>
        /// <param name="eTag"></param>
        public void UpdateMetadata(string key, string value, string eTag = null)
        {
            // The local metadata is changed before the request is sent, so a failed update leaves
            // this key set on the object but not on the service.
            this.Blob.Metadata[key] = value;
            UpdateMetadata(eTag);
        }

        /// <summary>
        /// Uploads a blocks from the byte buffer to the blob.
        /// </summary>
        /// <param name="blockId">The block Id to upload the data for.</param>
        /// <param name="data">A byte array containing the data to upload.</param>
        public void PutData(int blockId, byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                PutData(blockId, stream);
            }
        }

        /// <summary>
        /// Uploads data from the stream to the blob.
        /// </summary>
        /// <param name="blockId">The block Id to upload the data for.</param>
        /// <param name="dataStream">A stream containing the data to upload.</param>
        public void PutData(int blockId, MemoryStream dataStream)
        {
            // The block id is the base64 form of the int's 4 bytes in machine byte order, so every
            // id has the same length, as the service requires within one blob. For example 1 on a
            // little-endian machine becomes "AQAAAA==".
            this.Blob.PutBlock(Convert.ToBase64String(BitConverter.GetBytes(blockId)), dataStream, null, null, null, StorageHelperExtensions.GetOperationContext());
        }

        /// <summary>
        /// Commit a blob by block ID.
        /// </summary>
        /// <param name="blockIds"></param>
        public void Commit(List<int> blockIds)
        {
            // Ids must be built exactly as in PutData, or they will not match uploaded blocks.
            // List order sets the order of the data in the committed blob.
            List<string> base64BlockIds = blockIds.ConvertAll(i => Convert.ToBase64String(BitConverter.GetBytes(i)));
            this.Blob.PutBlockList(base64BlockIds);
        }
    }
}
