namespace AzureStorageHelpers {
    using Microsoft.WindowsAzure.Storage.Blob;

    /// <summary>
    /// Represents a page diff range for a page blob.
    /// </summary>
    public class AzurePageDiffRange : AzurePageRange {
        /// <summary>
        /// Initializes a new instance of the <see cref="AzurePageDiffRange"/> class, using the specified page diff range.
        /// </summary>
        /// <param name="pageDiffRange">A <see cref="PageDiffRange"/> object representing the specified page diff range.</param>
        internal AzurePageDiffRange(PageDiffRange pageDiffRange)
            : base(pageDiffRange) {
                // Copied at construction; the wrapper keeps no reference to the PageDiffRange.
                this.IsClearedPageRange = pageDiffRange.IsClearedPageRange;
        }

        /// <summary>
        /// Gets a value indicating whether the page blob contains a clear page at the specified <see cref="PageRange.StartOffset"/>.
        /// </summary>
        /// <value><c>true</c> if the page blob contains a clear page at <see cref="PageRange.StartOffset"/>; otherwise <c>false</c>.</value>
        public bool IsClearedPageRange { get; }
    }
}
