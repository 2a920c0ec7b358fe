using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AzureStorageHelpers
{
    /// <summary>
    /// This class wraps CloudAppendBlob class (https://msdn.microsoft.com/en-us/library/microsoft.windowsazure.storage.blob.cloudappendblob.aspx)
    /// </summary>
    public class AzureCloudAppendBlob
    {
        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="blob">A CloudAppendBlob instance.</param>
        internal AzureCloudAppendBlob(CloudAppendBlob blob)
        {
            // Wraps an append blob. The properties below read cached values that stay empty until
            // attributes are fetched or the blob is downloaded.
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
                // A snapshot blob is addressed through its snapshot-qualified URI, so the link
                // points at that snapshot and not the live blob.
                return SnapshotTime != null ? this.Blob.SnapshotQualifiedUri.AbsoluteUri : Uri.AbsoluteUri;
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

        /// <summary>
        /// Returns blob's URI with SAS.
        /// </summary>
        /// <param name="expiresIn">SAS permissions will expire in this amount of time.</param>
        /// <param name="blobPermissions">SAS permissions</param>
        /// <returns></returns>
        public string GetSasUri(TimeSpan expiresIn, BlobPermissions blobPermissions)
        {
            SharedAccessBlobPermissions sasPermissions = BlobHelper.GetSasPermissions(blobPermissions);
            // The start time is set five minutes back so a service clock running behind the caller
            // does not reject a newly issued link.
            SharedAccessBlobPolicy sasConstraints = new SharedAccessBlobPolicy
            {
                SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-5),
                SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(expiresIn.TotalMinutes),
                Permissions = sasPermissions
            };

            string sasBlobUri = this.Blob.GetSharedAccessSignature(sasConstraints);
            // The signature string begins with "?", so adding it straight to the URI gives a
            // usable link.
            return Blob.Uri?.ToString() + sasBlobUri;
        }

        internal CloudAppendBlob Blob { get; private set; }

        /// <summary>
        /// Appends the contents of a byte buffer, subject to the specified access conditions.
        /// </summary>
        /// <param name="dataStream">A stream containing the data to upload.</param>
        public void AppendDataFromStream(MemoryStream dataStream)
        {
            try
            {
                this.Blob.AppendFromStream(dataStream, null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException se)
            {
                throw new AzureStorageException(se);
            }
        }

        /// <summary>
        /// Downloads the contents of a blob as a string of text data, subject to the specified access conditions.
        /// </summary>
        /// <param name="blobContainer">A AzureCloudBlobContainer instance.</param>
        /// <param name="blobName">A string representing the name of the blob.</param>
        /// <param name="azBlob">A AzureCloudAppendBlob instance.</param>
        /// <returns></returns>
        public string DownloadAppendBlob(AzureCloudBlobContainer blobContainer, string blobName, out AzureCloudAppendBlob azBlob)
        {
            // The whole blob is read into memory before it is decoded, so memory use grows with
            // the blob's length.
            using (MemoryStream stream = new MemoryStream())
            {
                CloudAppendBlob appendBlob = blobContainer.Container.GetAppendBlobReference(blobName);
                // MD5 checks are turned off for this download.
                BlobRequestOptions blobRequestOptions = new BlobRequestOptions() { DisableContentMD5Validation = true };
                try
                {
                    appendBlob.DownloadToStream(stream, null, blobRequestOptions, StorageHelperExtensions.GetOperationContext());
                    // azBlob is set only after a successful download; on failure the method
                    // throws, so the out value is never seen.
                    azBlob = new AzureCloudAppendBlob(appendBlob);
                }
                catch (StorageException se)
                {
                    throw new AzureStorageException(se);
                }

                // The bytes are decoded as UTF-8 whatever the blob's stated content type.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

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
    }
}
