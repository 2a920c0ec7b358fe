using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AzureStorageHelpers
{
    /// <summary>
    /// The result type returned from BlobContainerHelper.ListBlobsSegmentedAsync method. Represents
    /// a collection of blob items and a continuation token indicating if it's the last segment.
    /// </summary>
    public class AzureBlockBlobResultSegment
    {
        /// <summary>
        /// Array of AzureCloudBlob items representing the blobs.
        /// </summary>
        public List<AzureCloudBlob> BlobList { get; }

        /// <summary>
        /// Continuation token. null if it's the last segment.
        /// </summary>
        public BlobContinuationToken ContinuationToken { get; }
    }
}
