namespace AzureStorageHelpers {
    using Microsoft.WindowsAzure.Storage.Blob;

    /// <summary>
    /// Represents a page range for a page blob.
    /// </summary>
    public class AzurePageRange {
        /// <summary>
        /// Initializes a new instance of the <see cref="AzurePageRange"/> class, using the specified page range.
        /// </summary>
        /// <param name="pageRange">A <see cref="PageRange"/> representing the specified page range.</param>
        internal AzurePageRange(PageRange pageRange) {
            // Offsets are copied so callers never hold the storage library's PageRange type.
            this.StartOffset = pageRange.StartOffset;
            // EndOffset is taken as reported by the storage library; no conversion to length is
            // done here.
            this.EndOffset = pageRange.EndOffset;
        }

        /// <summary>
        /// Gets the beginning offset of the page range.
        /// </summary>
        /// <value>A <see cref="long"/> containing the offset.</value>
        public long StartOffset { get; }

        /// <summary>
        /// Gets the ending offset of the page range.
        /// </summary>
        /// <value>A <see cref="long"/> containing the offset.</value>
        public long EndOffset { get; }
    }
}
