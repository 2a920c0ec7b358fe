using LoggerInterface;
using RcmReprotectAgent.ChangeLogApplier.Downloader.Contract;
using RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract;

namespace RcmReprotectAgent.ChangeLogApplier.Downloader.Impl
{
    /// <summary>
    /// This class holds differential file reference for processing.
    /// </summary>
    public class DownloadedDifferentialFile : IDownloadedDifferentialFile, System.IDisposable
    {
        /// <summary>
        /// To detect redundant calls
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Constructor
        /// </summary>
        public DownloadedDifferentialFile(
            IDifferentialFile differentialFile, 
            System.IO.MemoryStream memoryStream, 
            ILogger logger)
        {
            DifferentialFile = differentialFile;
            Stream = memoryStream;
            Logger = logger;
        }

        /// <summary>
        /// MemoryStream which has the contents of the payload.
        /// </summary>
        public System.IO.MemoryStream Stream { get; }

        public IDifferentialFile DifferentialFile { get; }

        public ILogger Logger { get; }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Dispose internal
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeat Dispose calls do nothing after the first.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Managed objects.
                Stream?.Dispose();
            }

            // Mark the object as disposed.
            disposed = true;
        }
    }
}
