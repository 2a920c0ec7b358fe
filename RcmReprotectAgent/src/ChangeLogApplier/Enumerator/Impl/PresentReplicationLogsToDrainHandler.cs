/*
 * Lists change log files for the drain process page by page and returns the ones whose processing
 * state is Completed, each wrapped as a differential file. GetLogsToPresent pages through the
 * container with a continuation token until it has at least the requested count or the listing
 * runs out, invoking the heartbeat callback after each page. During listing, the container reports
 * unexpected files through a callback; those not ending in the monitoring extension are logged,
 * counted in a metric and collected. After listing finishes, CleanupUnexpectedFiles deletes the
 * collected files one at a time, and a failed deletion is logged without stopping the others.
 * Cancellation is checked before each page and before each deletion.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using RcmAgentCommonLib.Storage.Contract;
using RcmReprotectAgent.ChangeLogApplier.Enumerator.Constants;
using RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract;
using LoggerInterface;
using RcmAgentCommonLib.LoggerInterface;
using System.Threading;

namespace RcmReprotectAgent.ChangeLogApplier.Enumerator.Impl
{
    /// <summary>
    /// Class to list change log files to be presented to constructor
    /// </summary>
    public class PresentReplicationLogsToDrainHandler<TLogContext> : IPresentReplicationLogsToDrainHandler
        where TLogContext : RcmAgentCommonLogContext, new()
    {
        /// <summary>
        /// Log Context
        /// </summary>
        protected TLogContext LogContext { get; }

        /// <summary>
        /// Logger instance
        /// </summary>
        protected RcmAgentCommonLogger<TLogContext> LoggerInstance { get; }

        /// <summary>
        /// Azure directory instance
        /// </summary>
        private ILogFileContainer Container { get; }

        /// <summary>
        /// Heartbeat update callback
        /// </summary>
        private Action HeartbeatCallback { get; }

        /// <summary>
        /// Cancellation token to stop listing files
        /// </summary>
        private CancellationToken cancellationToken;

        /// <summary>
        /// constructor
        /// </summary>
        public PresentReplicationLogsToDrainHandler(
            ILogFileContainer container,
            CancellationToken cancellationToken,
            Action heartBeatUpdateCallback,
            TLogContext logContext,
            RcmAgentCommonLogger<TLogContext> logger
        )
        {
            Container = container;
            this.cancellationToken = cancellationToken;
            HeartbeatCallback = heartBeatUpdateCallback;
            LogContext = logContext;
            LoggerInstance = logger;
        }

        /// <summary>
        /// Method to list change log files
        /// </summary>
        public List<IDifferentialFile> GetLogsToPresent(PresentReplicationLogsToDrainInput drainInput, uint maxLogFileCount)
        {
            var filesToPresent = new List<IDifferentialFile>();
            // Counts every listed file, including those not Completed, and is used only for the
            // progress log.
            int totalFileCount = 0;
            object continuationToken = null;
            // Files with these endings are never reported or deleted, even when the container
            // passes them to the unexpected-file callback.
            var expectedFileEndings = new List<string> { DrainingConstants.AgentMonitoringFileExtension };
            // Shared with the lambda below, which appends to it on every page; the files are
            // deleted only after listing ends.
            var filesForCleanup = new List<IFile>() { };

            var logStorageContainerName = drainInput.LogStorageContainerName;
            var logStorageAccountArmId = drainInput.LogStorageAccountArmId;
            var replicationPairId = drainInput.ReplicationPairId;

            // When we are in drian process then we list monlog file.
            while (filesToPresent.Count < maxLogFileCount)
            {
                // Checked once per page, so a cancellation during a long listing is noticed at the
                // next page boundary.
                if (cancellationToken.IsCancellationRequested)
                {
                    string message = "Received cancellation request.Stopping file enumeration.";
                    LoggerInstance.LogWarning(message);
                    throw new OperationCanceledException(message);
                }
                // The continuation token returned by this call is fed into the next call; the loop
                // starts with null.
                var blobFiles = Container.EnumerateLogFiles(
                    continuationToken,
                    out continuationToken,
                    HeartbeatCallback,
                    (unexpectedFiles) =>
                    {
                        // For example, a reported file "x.mon" is skipped, while "y.log" is kept
                        // for the metric, the warning and later deletion.
                        var filteredUnexpectedFiles = unexpectedFiles
                        .Where(x => !expectedFileEndings.Any(suffix => x.Name.EndsWith(suffix))).ToList();

                        if (filteredUnexpectedFiles.Any())
                        {
                            // All names go into one newline-separated string, which is used for
                            // both the metric annotation and the warning.
                            var formattedFileList = string.Join("\n", filteredUnexpectedFiles.Select(i => i.Name));
                            AgentMetrics.LogFilesWithoutMetadata(
                                this.LogContext.SubscriptionId,
                                filteredUnexpectedFiles.Count,
                                new AgentMetrics.FilesWithoutMetadataAnnotationType(
                                                                                    logStorageAccountArmId,
                                                                                    logStorageContainerName,
                                                                                    replicationPairId,
                                                                                    formattedFileList
                                                                                    )
                            );
                            LoggerInstance.LogWarning(
                                "Found some log files in container with metadata values not set. " +
                                $"Container: {logStorageContainerName}, " +
                                $"ReplicationPairId: {replicationPairId}, " +
                                $"FileList: {formattedFileList}.");

                            filesForCleanup.AddRange(filteredUnexpectedFiles);
                        }
                    }
                );

                // Update the heartbeat.
                HeartbeatCallback.Invoke();

                totalFileCount += blobFiles.Count;

                LoggerInstance.LogInfo(
                    "Listing page blobs in container: " + logStorageContainerName +
                    " for ReplicationPairId: " + replicationPairId + ", " +
                    $"Current number of blobs Listed: {totalFileCount}.");

                // A whole page is added at once, so the result can be longer than maxLogFileCount;
                // with a maxLogFileCount of zero the loop never runs, and an empty list is
                // returned with no cleanup.
                filesToPresent.AddRange(
                    blobFiles
                    .Where(x => x.ProcessingState == "Completed")
                    .ToList()
                    .ConvertAll<IDifferentialFile>(file => new DifferentialFile(file, LoggerInstance)));
                
                // A null continuation token ends the listing even when fewer than maxLogFileCount
                // files were found.
                if(continuationToken == null)
                {
                    break;
                }
            }
            // Runs only after a normal exit from the loop; a cancellation thrown inside the loop
            // skips the cleanup.
            CleanupUnexpectedFiles(filesForCleanup);

            return filesToPresent;
        }

        /// <summary>
        /// method to clean up log files with missing required metadata
        /// </summary>
        private void CleanupUnexpectedFiles(List<IFile> filesForCleanup)
        {
            // Every collected file is visited; with an empty list the loop does nothing.
            foreach (var blobFile in filesForCleanup.ToList())
            {
                // Each deletion has its own try block, so one failure is logged and the remaining
                // files are still attempted.
                try
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        string message = "Received cancellation request.Stopping file enumeration.";
                        LoggerInstance.LogWarning(message);
                        throw new OperationCanceledException(message);
                    }

                    // Sent before every deletion, so a long cleanup keeps the heartbeat fresh.
                    HeartbeatCallback.Invoke();
                    LoggerInstance.LogWarning($"Deleting unexpected file {blobFile.Name}");
                    // Wait blocks until the asynchronous delete finishes, so deletions run
                    // strictly one at a time on the calling thread.
                    Container.DeleteFileAsync(blobFile.Name).Wait();
                }
                catch (Exception e)
                {
                    LoggerInstance.LogException(e, $"Deletion of unexpected file '{blobFile.Name}' failed.");
                }
            }
        }
    }
}
