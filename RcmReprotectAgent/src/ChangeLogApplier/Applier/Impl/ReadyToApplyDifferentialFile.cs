/*
 * Pairs a downloaded differential file with its parsed metadata, so the applier receives both in
 * one object. The object owns both parts: disposing it disposes the downloaded file, which holds
 * the input stream, and then the metadata.
 */
using RcmReprotectAgent.ChangeLogApplier.Applier.Contract;
using RcmReprotectAgent.ChangeLogApplier.Downloader.Contract;
using RcmReprotectAgent.ChangeLogApplier.Parser.Contract;
using System;

namespace RcmReprotectAgent.ChangeLogApplier.Applier.Impl
{
    public class ReadyToApplyDifferentialFile : IReadyToApplyDifferentialFile, IDisposable
    {
        private bool disposed = false;

        public ReadyToApplyDifferentialFile(IDownloadedDifferentialFile differentialFile,
                                            ParsedDifferentialMetadata metadata)
        {
            DownloadedDifferentialFile = differentialFile;
            ParsedDifferentialMetadata = metadata;
        }

        public ParsedDifferentialMetadata ParsedDifferentialMetadata { get; }
        public IDownloadedDifferentialFile DownloadedDifferentialFile { get; }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Guarded by the disposed flag, so repeated calls do nothing. With disposing set to false,
        /// only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // If disposing equals true, dispose of all managed resources.
            if (disposing)
            {
                // Dispose the managed resources.
                DownloadedDifferentialFile?.Dispose();
                ParsedDifferentialMetadata?.Dispose();
            }

            disposed = true;
        }
    }
}
