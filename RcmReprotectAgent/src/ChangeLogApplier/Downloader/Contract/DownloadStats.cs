namespace RcmReprotectAgent.ChangeLogApplier.Downloader.Contract
{
    /// <summary>
    /// Size of a transferred differential file and whether checksum validation was enabled for that
    /// transfer.
    /// </summary>
    public class DownloadStats
    {
        /// <summary>
        /// Initialize the member variables
        /// </summary>
        public DownloadStats()
        {
        }

        /// <summary>
        /// Gets and Sets differential file transfer size in bytes.
        /// </summary> 
        public ulong FileSize { get; set; }
        
        /// <summary>
        /// Gets and Sets IsChecksumValidationEnabled.
        /// </summary> 
        public bool IsChecksumValidationEnabled { get; set; }
        
    }
}
