using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Blob;

namespace AzureStorageHelpers
{
    /// <summary>
    /// The result type returned from BlobContainerHelper.ListBlobsSegmentedAsync method. Represents
    /// a collection of blob items and a continuation token indicating if it's the last segment.
    /// </summary>
    public class AzureBlobDirectoryResultSegment
    {
        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="resultSegment">A BlobResultSegment instance.</param>
        public AzureBlobDirectoryResultSegment(BlobResultSegment resultSegment)
        {
            // A null continuation token marks the last segment.
            ContinuationToken = resultSegment.ContinuationToken;
            BlobDirectoryList = new List<AzureCloudBlobDirectory>();
            foreach (var item in resultSegment.Results)
            {
                // Only directory prefixes are kept; blob items in the same segment are dropped, so
                // a segment can come back empty and still have a token.
                CloudBlobDirectory blobItem = item as CloudBlobDirectory;
                if (blobItem != null)
                {
                    BlobDirectoryList.Add(new AzureCloudBlobDirectory(blobItem));
                }
            }
        }

        /// <summary>
        /// Array of blobs names (split by '/') and directories.
        /// </summary>
        public IList<AzureCloudBlobDirectory> BlobDirectoryList { get; }

        /// <summary>
        /// Continuation token. null if it's the last segment.
        /// </summary>
        public BlobContinuationToken ContinuationToken { get; }
    }
}
