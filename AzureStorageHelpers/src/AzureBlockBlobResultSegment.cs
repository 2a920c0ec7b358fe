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
        /// Keeps the block blobs of the segment; other items are dropped.
        /// </summary>
        /// <param name="resultSegment">A BlobResultSegment instance.</param>
        public AzureBlockBlobResultSegment(BlobResultSegment resultSegment)
        {
            ContinuationToken = resultSegment.ContinuationToken;
            BlobList = resultSegment.Results.OfType<CloudBlockBlob>().Select(b => new AzureCloudBlob(b)).ToList();
        }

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
