namespace AzureStorageHelpers {
    using System.Collections.Generic;
    using Microsoft.WindowsAzure.Storage.Blob;

    /// <summary>
    /// Represents a segment of the result of the ListBlobsList operation.
    /// </summary>
    public class AzurePageBlobResultSegment {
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
