/*
 * Maps a storage adapter id to an adapter. The one recognised id gives an adapter over page blobs
 * whose containers list change log files, delete them and read byte ranges from them. A blob
 * counts as a change log file when its metadata holds ProcessingState and a PayloadSize that
 * parses as a number. Every container access, including every read, builds a new
 * CloudBlobContainer from the SAS URI the provider returns at that moment, so a renewed URI takes
 * effect on the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LoggerInterface;
using Microsoft.WindowsAzure.Storage.Blob;
using RcmAgentCommonLib.Storage.Contract;

namespace RcmAgentCommonLib.Storage
{
    public static class StorageAdapterFactory
    {
        /// <summary>
        /// Id of the adapter over page blobs in a blob container.
        /// </summary>
        private const string PageBlobAdapterId = "bbdee2c8-73c3-400d-9014-0fff1b376d73";

        public static IStorageAdapter GetStorageAdapter(string adapterId, IContainerSharedAccessProvider accessProvider, ILogger logger)
        {
            // The comparison ignores case, so the id matches in any letter case. Any other id,
            // including null, throws NotSupportedException.
            if (!string.Equals(adapterId, PageBlobAdapterId, StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException($"Unknown storage adapter '{adapterId}'.");
            }

            return new PageBlobStorageAdapter(accessProvider, logger);
        }
    }

    internal class PageBlobStorageAdapter : IStorageAdapter
    {
        private readonly IContainerSharedAccessProvider accessProvider;
        private readonly ILogger logger;

        public PageBlobStorageAdapter(IContainerSharedAccessProvider accessProvider, ILogger logger)
        {
            this.accessProvider = accessProvider;
            this.logger = logger;
        }

        public ILogFileContainer GetLogFileContainer(string storageAccountArmId, string containerName)
        {
            return new PageBlobLogFileContainer(this.accessProvider, storageAccountArmId, containerName, this.logger);
        }
    }

    /// <summary>
    /// Change log files are the blobs of the container whose metadata names their ProcessingState
    /// and PayloadSize (set by the uploader). Every call asks the provider for the container's SAS
    /// URI, so a renewed one is used at once.
    /// </summary>
    internal class PageBlobLogFileContainer : ILogFileContainer
    {
        internal const string ProcessingStateKey = "ProcessingState";
        internal const string PayloadSizeKey = "PayloadSize";

        private readonly IContainerSharedAccessProvider accessProvider;
        private readonly string storageAccountArmId;
        private readonly string containerName;
        private readonly ILogger logger;

        public PageBlobLogFileContainer(IContainerSharedAccessProvider accessProvider, string storageAccountArmId, string containerName, ILogger logger)
        {
            this.accessProvider = accessProvider;
            this.storageAccountArmId = storageAccountArmId;
            this.containerName = containerName;
            this.logger = logger;
        }

        /// <summary>
        /// A new CloudBlobContainer is built on every access, so the provider is asked for the SAS
        /// URI each time.
        /// </summary>
        internal CloudBlobContainer Container =>
            new CloudBlobContainer(this.accessProvider.GetSharedAccessUri(this.storageAccountArmId, this.containerName));

        public List<IChangeLogFile> EnumerateLogFiles(
            object continuationToken,
            out object nextContinuationToken,
            Action heartbeatCallback,
            Action<List<IFile>> unexpectedFilesCallback)
        {
            // A flat listing returns blobs under virtual folders as blobs rather than directories.
            // Metadata is requested because the classification below depends on it. The token must
            // be null or the BlobContinuationToken from an earlier page, or the cast throws
            // InvalidCastException.
            BlobResultSegment segment = this.Container.ListBlobsSegmented(
                null, true, BlobListingDetails.Metadata, null, (BlobContinuationToken)continuationToken, null, null);
            // The heartbeat runs once per page, after the listing call returns.
            heartbeatCallback();
            nextContinuationToken = segment.ContinuationToken;

            var logFiles = new List<IChangeLogFile>();
            var unexpectedFiles = new List<IFile>();
            // Block and append blobs are skipped entirely; they are reported neither as log files
            // nor as unexpected files.
            foreach (CloudPageBlob blob in segment.Results.OfType<CloudPageBlob>())
            {
                string state, size;
                ulong payloadSize;
                // For example, metadata ProcessingState "Completed" with PayloadSize "4096" gives
                // a log file with a payload of 4096. A missing key, or a PayloadSize such as
                // "abc", makes the blob unexpected.
                if (blob.Metadata.TryGetValue(ProcessingStateKey, out state) &&
                    blob.Metadata.TryGetValue(PayloadSizeKey, out size) &&
                    ulong.TryParse(size, out payloadSize))
                {
                    logFiles.Add(new PageBlobLogFile(this, blob.Name, state, payloadSize));
                }
                else
                {
                    // Unexpected files carry a null state and a payload size of 0.
                    unexpectedFiles.Add(new PageBlobLogFile(this, blob.Name, null, 0));
                }
            }

            // The callback runs only when the page held at least one unexpected file.
            if (unexpectedFiles.Any())
            {
                unexpectedFilesCallback(unexpectedFiles);
            }

            return logFiles;
        }

        public Task DeleteFileAsync(string fileName)
        {
            this.logger.LogInfo(CallInfo.Site(), "Deleting '{0}' from container '{1}'.", fileName, this.containerName);
            // DeleteIfExistsAsync treats an absent blob as success, as the contract requires, and
            // deletes the blob's snapshots as well.
            return this.Container.GetPageBlobReference(fileName)
                .DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots, null, null, null);
        }
    }

    internal class PageBlobLogFile : IChangeLogFile, IFileReader
    {
        private readonly PageBlobLogFileContainer container;

        public PageBlobLogFile(PageBlobLogFileContainer container, string name, string processingState, ulong payloadSize)
        {
            this.container = container;
            this.Name = name;
            this.ProcessingState = processingState;
            this.PayloadSize = payloadSize;
        }

        public string Name { get; }

        public string ProcessingState { get; }

        public ulong PayloadSize { get; }

        /// <summary>
        /// The file is its own reader, so reads go through the container and pick up the current
        /// SAS URI.
        /// </summary>
        public IFileReader GetReader()
        {
            return this;
        }

        public async Task ReadAsync(ReadFileAsyncInput input)
        {
            // MD5 validation of the downloaded range is turned off unless the caller asked for
            // checksum validation.
            var options = new BlobRequestOptions { DisableContentMD5Validation = !input.IsChecksumValidationEnabled };
            int read = await this.container.Container.GetPageBlobReference(this.Name).DownloadRangeToByteArrayAsync(
                input.Buffer, input.BufferOffset, (long)input.FileOffset, (long)input.Length, null, options, null);
            // A short read throws EndOfStreamException. For example, a request for 512 bytes at
            // offset 0 that returns 300 bytes throws.
            if ((ulong)read != input.Length)
            {
                throw new EndOfStreamException($"Read {read} of {input.Length} bytes at {input.FileOffset} from '{this.Name}'.");
            }
        }
    }
}
