/*
 * Reads one differential file's whole payload into memory and returns it wrapped in a disposable
 * object that owns a read-only memory stream. Before reading, DownloadAsync checks the injected
 * cancellation token and polls the settings-changed event, and either one aborts the download with
 * OperationCanceledException; a settings change also cancels the shared pipeline source. Any
 * exception raised in the method, including those two, is logged, cancels the pipeline source and
 * is rethrown, so one failed download stops the rest of the pipeline.
 */
using LoggerInterface;
using RcmAgentCommonLib.Storage.Contract;
using RcmReprotectAgent.ChangeLogApplier.Downloader.Contract;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RcmReprotectAgent.ChangeLogApplier.Downloader.Impl
{
    /// <summary>
    /// This class holds a differential file reference for downloading a differential file.
    /// </summary>
    public class DifferentialFileDownloader : IDifferentialFileDownloader
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DifferentialFileDownloader(
            CancellationTokenSource pipelineCancellationTokenSource,
            CancellationToken cancellationToken,
            ManualResetEvent settingsChangedEvent,
            IDifferentialFileDownloaderTunables tunables,
            ILogger logger)
        {
            // The token that is checked and the source that is cancelled are stored separately:
            // this class only reads the token and only ever cancels the source.
            PipelineCancellationTokenSource = pipelineCancellationTokenSource;
            CancellationToken = cancellationToken;
            SettingsChangedEvent = settingsChangedEvent;
            Tunables = tunables;
            LoggerInstance = logger;
        }

        /// <summary>
        /// Logger instance
        /// </summary>
        protected ILogger LoggerInstance { get; }

        /// <summary>
        /// Cancellation token to cancel processing if changed pending
        /// </summary>
        private CancellationTokenSource PipelineCancellationTokenSource { get; }

        /// <summary>
        /// Cancellation token to cancel the running pipeline if requested
        /// </summary>
        private CancellationToken CancellationToken { get; }

        /// <summary>
        /// Subscription to AgentSettingsChanged event
        /// </summary>
        private ManualResetEvent SettingsChangedEvent { get; }

        /// <summary>
        /// a reference to differential file downloader tunables object
        /// </summary>
        private IDifferentialFileDownloaderTunables Tunables { get; }

        /// <summary>
        /// This method downloads differential file.
        /// </summary>
        public async Task<Contract.IDownloadedDifferentialFile> DownloadAsync(Enumerator.Contract.IDifferentialFile differentialFile)
        {
            try
            {
                LoggerInstance.LogInfo(CallInfo.Site(), $"Downloading '{differentialFile.DifferentialFileName}'.");

                // Check if cancellation requested.
                if (CancellationToken.IsCancellationRequested)
                {
                    string message = $"Received cancellation request." +
                                    $"Cancelling file '{differentialFile.DifferentialFileName}' download.";
                    LoggerInstance.LogWarning(CallInfo.Site(), message);
                    throw new OperationCanceledException(message);
                }

                // WaitOne with a zero timeout polls the event without blocking; a ManualResetEvent
                // stays signalled until it is reset, so every later download also aborts here
                // until then.
                if (SettingsChangedEvent.WaitOne(0))
                {
                    string message = $"Received settings changed notification." +
                                     $"Cancelling file '{differentialFile.DifferentialFileName}' download.";
                    LoggerInstance.LogWarning(CallInfo.Site(), message);
                    // Cancelling the shared source before throwing means the rest of the pipeline
                    // stops too, not just this one download.
                    PipelineCancellationTokenSource.Cancel();
                    throw new OperationCanceledException(message);
                }

                // The buffer is sized to the full payload and filled by a single read call, so
                // each download holds PayloadSize bytes in memory; the tunable decides whether the
                // read validates checksums.
                var payloadSize = differentialFile.PayloadSize;
                IFileReader reader = differentialFile.ChangeLogFile.GetReader();
                byte[] buffer = new byte[payloadSize];
                await reader.ReadAsync(
                    new ReadFileAsyncInput(
                        buffer,
                        0,
                        0,
                        payloadSize,
                        Tunables.IsChecksumValidationEnabled));

                // The stream wraps the same buffer as not writable and publicly visible, so
                // readers may call GetBuffer without a copy; disposing the returned
                // DownloadedDifferentialFile disposes this stream.
                var stream = new System.IO.MemoryStream(buffer, 0, (int)payloadSize, false, true);
                return new DownloadedDifferentialFile(differentialFile, stream, LoggerInstance);
            }
            catch (Exception exception)
            {
                // Logging and cancelling happen before the rethrow, so the caller sees the
                // original exception while the pipeline source is already cancelled.
                LoggerInstance.LogException(CallInfo.Site(), exception);

                // Stop processing
                PipelineCancellationTokenSource.Cancel();

                throw;
            }
        }
    }
}
