namespace AzureStorageHelpers {
    using System.Collections.Generic;
    using Microsoft.WindowsAzure.Storage.Blob;

    /// <summary>
    /// Represents a segment of the result of the ListBlobsList operation.
    /// </summary>
    public class AzurePageBlobResultSegment {
        /// <summary>
        /// Keeps the page blobs of the segment; other items are dropped.
        /// </summary>
        /// <param name="resultSegment">A BlobResultSegment instance.</param>
        public AzurePageBlobResultSegment(BlobResultSegment resultSegment) {
            ContinuationToken = resultSegment.ContinuationToken;
            BlobList = new List<AzureCloudPageBlob>();
            foreach (var item in resultSegment.Results) {
                var pageBlob = item as CloudPageBlob;
                if (pageBlob != null) {
                    BlobList.Add(new AzureCloudPageBlob(pageBlob));
                }
            }
        }

        /// <summary>
        /// Gets the list of blobs.
        /// </summary>
        /// <value>The list of blobs.</value>
        public List<AzureCloudPageBlob> BlobList { get; }

        /// <summary>
        /// Gets the continuation token to use to retrieve the next segment of results.
        /// </summary>
        /// <value>The continuation token.</value>
        public BlobContinuationToken ContinuationToken { get; }
    }
}
