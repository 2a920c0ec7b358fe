/*
 * Writes one downloaded differential file onto an offline target disk in the order given by its
 * change records. ApplyDifferentialFileAsync first asks the replication state manager whether to
 * apply, skip or stop. To apply, it groups the parsed records into batches, opens and checks the
 * target disk, and validates every record against both disk sizes and sequence order. It then
 * writes the batches one by one, renewing the lease and polling for settings changes or
 * cancellation, optionally reads back and MD5-checks each record, flushes, records the applied
 * state and drops an empty marker file naming the change log to delete. Any exception cancels the
 * shared pipeline token source before it is rethrown.
 */
using RcmContract;
using RcmReprotectAgent.ChangeLogApplier.Applier.Contract;
using RcmReprotectAgent.ChangeLogApplier.Deleter.Contract;
using RcmReprotectAgent.ChangeLogApplier.Deleter.Impl;
using RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract;
using RcmReprotectAgent.ChangeLogApplier.Parser.Contract;
using RcmReprotectAgent.ChangeLogApplier.Utilities;
using RcmReprotectAgent.Config;
using RcmReprotectAgent.ErrorHandling;
using RcmReprotectAgent.Service;
using RcmAgentCommonLib.Service;
using RcmAgentCommonLib.Storage.Contract;
using RcmAgentCommonLib.Utilities;
using RcmCommonUtils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RcmAgentCommonLib.LoggerInterface;
using Newtonsoft.Json.Linq;
using LoggerInterface;
using RcmClientLib;
using System.Diagnostics;


namespace RcmReprotectAgent.ChangeLogApplier.Applier.Impl
{
    /// <summary>
    /// All per-file state lives in locals of ApplyDifferentialFileAsync, so the only state kept
    /// between calls is the injected dependencies, the settings event and the pipeline token
    /// source.
    /// </summary>
    public class DifferentialFileApplier : IDifferentialFileApplier
    {

        /// <summary>
        /// Only stores its dependencies; nothing is opened or checked here, so a missing or online
        /// target disk only surfaces on the first apply.
        /// </summary>
        public DifferentialFileApplier(
                                ILogFileContainer changeLogContainer,
                                string sourceMachineId,
                                string sourceDeviceId,
                                string targetDeviceId,
                                IReplicationStateManager replicationStateManager,
                                ReprotectAgentDrainLogSettings drainLogSettings,
                                CancellationTokenSource pipelineCancellationTokenSource,
                                CancellationToken cancellationToken,
                                ManualResetEvent settingsChangedEvent,
                                IDifferentialFileApplierTunables serviceTunables,
                                IServiceProperties serviceProperties,
                                ILogger loggerInstance,
                                Action requestMoreTimeCallback)
        {
            this.ChangeLogContainer = changeLogContainer;
            this.SourceMachineId = sourceMachineId;
            this.SourceDeviceId = sourceDeviceId;
            this.TargetDeviceId = targetDeviceId;
            this.ReplicationStateManager = replicationStateManager;
            this.DrainLogSettings = drainLogSettings;
            this.PipelineCancellationTokenSource = pipelineCancellationTokenSource;
            this.CancellationToken = cancellationToken;
            this.SettingsChangedEvent = settingsChangedEvent;
            this.Tunables = serviceTunables;
            this.ServiceProperties = serviceProperties;
            this.LoggerInstance = loggerInstance;
            this.RequestMoreTimeCallback = requestMoreTimeCallback;
        }

        protected ILogger LoggerInstance { get; }
        /// <summary>
        /// Supplies the batching limits, the flush, verification and stats switches, and the
        /// sparseness threshold used for the randomness figure.
        /// </summary>
        private IDifferentialFileApplierTunables Tunables { get; }
        private IServiceProperties ServiceProperties { get; }
        private ILogFileContainer ChangeLogContainer { get; }
        private string SourceMachineId { get; }
        private string SourceDeviceId { get; }
        private string TargetDeviceId { get; }
        private IReplicationStateManager ReplicationStateManager { get; }
        /// <summary>
        /// Provides the container name for the marker folder, the source disk capacity for record
        /// checks and the source machine name for errors.
        /// </summary>
        private ReprotectAgentDrainLogSettings DrainLogSettings { get; }
        /// <summary>
        /// Cancelled on every failure path in this class, which stops the wider pipeline and not
        /// just the current file; CancellationToken below is only read.
        /// </summary>
        private CancellationTokenSource PipelineCancellationTokenSource { get; }
        private CancellationToken CancellationToken { get; }
        /// <summary>
        /// Polled without blocking between batches. As a ManualResetEvent it stays set after the
        /// check, so every later apply that reaches the batch loop also aborts until the event is
        /// reset.
        /// </summary>
        private ManualResetEvent SettingsChangedEvent { get; }
        /// <summary>
        /// Invoked before each batch, each written record, each verified record and each deletion,
        /// so the lease keeps being renewed during long disk I/O.
        /// </summary>
        private Action RequestMoreTimeCallback { get; }

        /// <summary>
        /// This API applies a single differential file to the target disk in a disk write order consistent manner.
        /// </summary>
        public async Task<IDifferentialFileToDelete> ApplyDifferentialFileAsync(
                                                IReadyToApplyDifferentialFile readyToApplyDifferentialFile)
        {
            // The catch below logs, cancels the pipeline and rethrows for every exception,
            // including the OperationCanceledException thrown on purpose inside, so any failure on
            // one file stops the pipeline.
            try
            {
                var differentialFile = readyToApplyDifferentialFile.DownloadedDifferentialFile.DifferentialFile;
                ParsedDifferentialMetadata parsedChangeRecordMetadata = readyToApplyDifferentialFile.ParsedDifferentialMetadata;
                // The whole downloaded file is held in memory; each change record addresses its
                // data in this stream's buffer by FileOffset.
                MemoryStream inputStream = readyToApplyDifferentialFile.DownloadedDifferentialFile.Stream;
                // Keyed by the change log file name; the same object is returned for both Apply
                // and Skip.
                var differentialFileToDelete = new DifferentialFileToDelete(
                                                                differentialFile.ChangeLogFile.Name);

                LoggerInstance.LogInfo(CallInfo.Site(), $"Applying '{differentialFile.DifferentialFileName}' to target device '{this.TargetDeviceId}''.");

                // Perform pre-checks to determine if we should retry apply,
                // safely skip the file or fail permanently.
                MonotonicTime preCheckStartTime = MonotonicTime.Now;
                // Decides from the file and the drain settings whether to write, skip or stop; its
                // duration is reported as the pre-check time.
                DifferentialApplyDetails applyDetails = ReplicationStateManager.GetDifferentialApplyDetails(
                                                                readyToApplyDifferentialFile,
                                                                DrainLogSettings);
                // Durations use MonotonicTime so that a wall-clock change cannot skew them, while
                // the overall start and end times use DateTime.UtcNow for reporting.
                double timeTakenToPerformPreCheckInMilliseconds = (MonotonicTime.Now - preCheckStartTime).TotalMilliseconds;

                switch (applyDetails.ApplyType)
                {
                    case DifferentialApplyType.Apply:
                        // Now, generally we should apply the writes in your exact input order ( respecting disk write ordering ).
                        // But there are 2 patterns commonly observed in customer enviornment which significantly slows down the
                        // performance.

                        // 1) Zero Writes pattern.
                        //    Optimization: Zero writes could be safely deduplicated and coalesed ( if they are consecutive ) as a single big zero write.
                        //                  This helps in significant disk bandwidth saving for both reads and writes.

                        // 2) Sequential 4 KB writes interspersed among non-sequential writes.
                        //    Optimization: Sequential wites could be safely coalesced as a single large consecutive write.
                        //                  We will leave out 4 KB zero writes as this should be taken care by zero write patterns.

                        // Note: By combining non-overlapping writes we are not really changing the disk write ordering.
                        DateTime applyBatchesStartTime = DateTime.UtcNow;

                        List<List<ChangeRecord>> nonOverlappingBatches;
                        // Groups the parsed records into batches, passing the async-write count,
                        // memory and I/O size tunables. The result is written strictly batch after
                        // batch in list order below, so the order across batches is kept.
                        ChangeLogApplierUtilities.ConstructNonOverlappingChangeRecords(
                                        parsedChangeRecordMetadata.ChangeRecords,
                                        Tunables.MaxAsyncWrites,
                                        Tunables.MaxMemoryUsageForAsyncIo,
                                        Tunables.MaxAsyncIoSize,
                                        out nonOverlappingBatches);
                        int totalBatches = nonOverlappingBatches.Count;

                        // Keyed by batch position; every index is added once in the loop, so
                        // LogApplyStats finds a time for every batch.
                        ConcurrentDictionary<int, double> batchProcessingTime = new ConcurrentDictionary<int, double>();
                        double timeTakenToWriteBatchesInMilliseconds = 0;
                        double timeTakenToFlushInMilliseconds = 0;
                        // Replaced by the opened device's name inside the using block; the state
                        // update after the block records that name.
                        string targetDeviceName = this.TargetDeviceId;

                        // Apply the changeset.
                        using (DiskIo diskToWrite = GetTargetDevice(this.TargetDeviceId))
                        {
                            targetDeviceName = diskToWrite.FileOrDeviceName;
                            // Wraps the DiskIo handle in a FileStream with a 131072-byte buffer;
                            // the stream is disposed before the DiskIo that owns the handle.
                            using (FileStream outputStream = new FileStream(
                                                                diskToWrite.GetSafeFileHandle(),
                                                                FileAccess.ReadWrite,
                                                                131072))
                            {
                                // Size of the opened disk in bytes, used as the upper bound for
                                // every record's end. Validation runs here, after the disk is open
                                // but before any write, so a bad record stops the file before the
                                // disk is touched.
                                ulong targetDiskSize = diskToWrite.GetDiskSize();

                                // Verify that input changeset does not contains any illegal or empty change records.
                                ValidateChangeRecords(targetDiskSize, nonOverlappingBatches);

                                // Times only the write loop; validation, verification and flush
                                // are not included.
                                MonotonicTime allBatchesStartTime = MonotonicTime.Now;

                                // An empty batch list writes nothing but still goes through
                                // verification, flush, the state update and the marker file.
                                for (int batchIndex = 0; batchIndex < totalBatches; batchIndex++)
                                {
                                    var changeRecordBatch = nonOverlappingBatches[batchIndex];

                                    // Send 'IO is not hung' heartbeat to renew the lease, so that other scavenger feels we are still alive.
                                    RequestMoreTimeCallback();

                                    // If the drain settings changed abort the drain and return immedialtely.
                                    if (SettingsChangedEvent.WaitOne(0))
                                    {
                                        // Unlike the cancellation-token case below, this cancels
                                        // the pipeline before throwing; the outer catch cancels it
                                        // again in either case.
                                        string errorMessage = $"Received settings changed notification." +
                                                               $"Cancelling file '{differentialFile.DifferentialFileName}' apply operation.";
                                        LoggerInstance.LogWarning(CallInfo.Site(), errorMessage);
                                        this.PipelineCancellationTokenSource.Cancel();
                                        throw new OperationCanceledException(errorMessage);
                                    }

                                    // Checked after the settings event, so a settings change wins
                                    // when both are signalled; in both cases the current batch is
                                    // not started.
                                    if (CancellationToken.IsCancellationRequested)
                                    {
                                        string errorMessage = "Received cancellation request." +
                                                               $"Cancelling file '{differentialFile.DifferentialFileName}' apply operation.";
                                        LoggerInstance.LogWarning(CallInfo.Site(), errorMessage);
                                        throw new OperationCanceledException(errorMessage);
                                    }

                                    MonotonicTime batchStartTime = MonotonicTime.Now;
                                    // Awaited before the next batch starts, so batches never
                                    // overlap in time and reach the disk in list order.
                                    await ApplyChangeRecordsInABatchToTargetDeviceAsync(
                                                                differentialFile.DifferentialFileName,
                                                                diskToWrite.FileOrDeviceName,
                                                                inputStream,
                                                                outputStream,
                                                                changeRecordBatch);
                                    double timeElapsed = (MonotonicTime.Now - batchStartTime).TotalMilliseconds;
                                    // Each index is added once, so the update function would only
                                    // run for a repeated index; it keeps the newest time.
                                    batchProcessingTime.AddOrUpdate(batchIndex, timeElapsed, (key, oldValue) =>
                                    {
                                        return timeElapsed;
                                    });
                                }

                                // record time taken to write all changesets
                                timeTakenToWriteBatchesInMilliseconds = (MonotonicTime.Now - allBatchesStartTime).TotalMilliseconds;

                                // Verify that disk has correctly applied all the input change records.
                                VerifyDataIntegrity(inputStream, outputStream, nonOverlappingBatches);

                                // Before updating the replication state, flush the disk write cache so that
                                // the target disk is a crash consistent copy of the source machine.
                                if (Tunables.IsDiskWriteFlushEnabled)
                                {
                                    MonotonicTime flushStartTime = MonotonicTime.Now;
                                    // flushToDisk: true pushes the stream buffer and the operating
                                    // system cache to the device; when the tunable is off, the
                                    // flush time stays 0.
                                    outputStream.Flush(flushToDisk: true);
                                    timeTakenToFlushInMilliseconds = (MonotonicTime.Now - flushStartTime).TotalMilliseconds;
                                }
                            } // Close the target disk handle
                        }

                        // Wall-clock end for the stats, taken after both disk handles are closed,
                        // so the span includes verification and flush.
                        DateTime batchesApplyEndTime = DateTime.UtcNow;

                        // Reached only after the writes, the verification and the optional flush
                        // succeed; an exception earlier leaves the last applied state untouched.
                        ReplicationStateManager.UpdateLastAppliedDifferentialInfo(
                                                    targetDeviceName,
                                                    readyToApplyDifferentialFile,
                                                    DrainLogSettings);

                        // The marker is created only after the state update returns, so a file
                        // whose state failed to record is not marked for deletion here.
                        double timeTakenToCreateLocalFileForDeletionInMilliseconds = CreateLocalFileForDeletion(differentialFileToDelete);

                        LogApplyStats(differentialFile.DifferentialFileName,
                                        nonOverlappingBatches,
                                        batchProcessingTime,
                                        applyBatchesStartTime,
                                        batchesApplyEndTime,
                                        timeTakenToPerformPreCheckInMilliseconds,
                                        timeTakenToWriteBatchesInMilliseconds,
                                        timeTakenToFlushInMilliseconds,
                                        timeTakenToCreateLocalFileForDeletionInMilliseconds);

                        break;

                    // Writes nothing to the disk but still marks the file for deletion and returns
                    // its descriptor.
                    case DifferentialApplyType.Skip:
                        // Create a local file on agent machine which mentions what all has to be cleanedup.
                        CreateLocalFileForDeletion(differentialFileToDelete);
                        break;

                    // The bare OperationCanceledException is caught by the outer catch, which logs
                    // it and cancels the pipeline again before rethrowing.
                    case DifferentialApplyType.Stop:
                        LoggerInstance.LogError(CallInfo.Site(), "Cannot apply differentials further.");
                        this.PipelineCancellationTokenSource.Cancel();
                        // no need to mention any additional error details.
                        throw new OperationCanceledException();

                    // The break is reached only if ThrowResyncRequiredException returns; the
                    // descriptor would then be returned with nothing written or marked.
                    case DifferentialApplyType.StopAndSetResyncRequired:
                        LoggerInstance.LogError(CallInfo.Site(), $"Cannot apply differentials further, setting resync required " +
                                                $"with details: '{applyDetails.ResyncRequiredDetails}'.");
                        applyDetails.ResyncRequiredDetails.ThrowResyncRequiredException();
                        break;

                    // Reached for an ApplyType value that has no case. Debug.Assert fires only in
                    // debug builds, while the NotImplementedException is thrown in all builds.
                    default:
                        Debug.Assert(false, $"Incomplete SwitchCase - Forgot to add support for '{applyDetails.ApplyType}'");
                        string errorString = $"Forgot to add handler for " +
                                                                $"'{applyDetails.ApplyType}'.";
                        LoggerInstance.LogError(CallInfo.Site(), errorString);
                        throw new NotImplementedException(errorString);
                }

                // Returned only when no exception was raised, for either Apply or Skip.
                return differentialFileToDelete;
            }
            catch (Exception ex)
            {
                LoggerInstance.LogException(CallInfo.Site(), ex);
                this.PipelineCancellationTokenSource.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Creates a local file on agent machine which mentions what all has to be cleanedup.
        /// </summary>
        private double CreateLocalFileForDeletion(DifferentialFileToDelete differentialFileToDelete)
        {
            // Returns the elapsed milliseconds for the stats; the Skip path discards the value.
            MonotonicTime start = MonotonicTime.Now;
            // The folder depends on the source machine, source device and container, and the file
            // name is the change log name, so the same change log always maps to the same marker
            // path.
            string deletePath = Path.Combine(
                        Configurator.Instance.GetFolderForStoringFilesToDelete(
                                                            this.SourceMachineId,
                                                            this.SourceDeviceId,
                                                            this.DrainLogSettings.TransportSettings.ContainerName),
                        differentialFileToDelete.FileName);

            // File.Create makes an empty file, truncating any existing file of that name, and the
            // empty using block closes the handle at once; only the file's presence matters.
            using (var fs = File.Create(deletePath))
            {
            }

            return (MonotonicTime.Now - start).TotalMilliseconds;
        }

        /// <summary>
        /// Verify that disk has correctly applied all the input change records.
        /// </summary>
        private void VerifyDataIntegrity(MemoryStream inputStream,
                                         FileStream targetDeviceStream,
                                         List<List<ChangeRecord>> nonOverlappingBatches)
        {
            // Does nothing unless the tunable is on. When it is on, every record of every batch is
            // read back after all writes and before the flush.
            if (Tunables.CheckAndVerifyLogsAppliedDI)
            {
                foreach (var batch in nonOverlappingBatches)
                {
                    foreach (var changeRecord in batch)
                    {
                        RequestMoreTimeCallback();

                        // Reads exactly the record's length from its volume offset into a fresh
                        // buffer.
                        byte[] target = new byte[(int)changeRecord.Length];
                        targetDeviceStream.Seek((long)changeRecord.VolumeOffset, SeekOrigin.Begin);
                        targetDeviceStream.Read(target, 0, (int)changeRecord.Length);

                        // A new MD5 instance is created per record and disposed after both hashes
                        // are computed.
                        using (MD5 md5 = MD5.Create())
                        {
                            string targetDiskMD5Hash = RcmUtilities.ComputeHash(md5, target, 0, target.Length);
                            // Hashes the input in place from the downloaded buffer at FileOffset,
                            // which is the same slice that was written to this volume offset.
                            string originalInputMD5Hash = RcmUtilities.ComputeHash(
                                                                    md5,
                                                                    inputStream.GetBuffer(),
                                                                    (int)changeRecord.FileOffset,
                                                                    (int)changeRecord.Length);

                            // Any mismatch stops the whole file. Both hashes go only to the log;
                            // the thrown exception carries no details.
                            if (String.Compare(targetDiskMD5Hash, originalInputMD5Hash) != 0)
                            {
                                var errorMessage = $"MD5 hash computed from the input change record '{originalInputMD5Hash}' " +
                                                   $"did not match with the hash computed from the changes applied to the disk " +
                                                   $"'{targetDiskMD5Hash}' for the same change " +
                                                   $"record: {changeRecord}";
                                LoggerInstance.LogError(CallInfo.Site(), errorMessage);

                                // There is no point in continuing the drain in this case so throw.
                                throw RcmReprotectAgentException.ChangeRecordDataIntegrityValidationFailed();
                            }
                        }
                    }
                }
            }
        }

        private async Task DeleteDifferentialFileAsync(IDifferentialFile diffFile)
        {
            try
            {
                RequestMoreTimeCallback();

                await ChangeLogContainer.DeleteFileAsync(
                                        diffFile.ChangeLogFile.Name);
            }
            catch (Exception ex)
            {
                LoggerInstance.LogException(CallInfo.Site(),
                    ex,
                    $"Deletion of '{diffFile.ChangeLogFile.Name}' failed, aborting the pipleine.");
                this.PipelineCancellationTokenSource.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Writes each record of one batch in list order: it seeks to the record's VolumeOffset and
        /// writes Length bytes from the input buffer starting at FileOffset, awaiting each write
        /// before the next. Example: FileOffset 512, Length 4096 and VolumeOffset 1048576 copy
        /// input bytes 512 to 4607 onto disk bytes 1048576 to 1052671.
        /// </summary>
        private async Task ApplyChangeRecordsInABatchToTargetDeviceAsync(
                                                        string fileNameAsMessageParameter,
                                                        string targetDeviceName,
                                                        MemoryStream inputStream,
                                                        FileStream outputStream,
                                                        List<ChangeRecord> batch)
        {
            try
            {
                foreach (var changeRecord in batch)
                {
                    RequestMoreTimeCallback();
                    outputStream.Seek((long)changeRecord.VolumeOffset, SeekOrigin.Begin);
                    await outputStream.WriteAsync(
                                        inputStream.GetBuffer(),
                                        (int)changeRecord.FileOffset,
                                        (int)changeRecord.Length);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the lease callback, is logged in full, cancels
                // the pipeline and is replaced by a TargetDiskWriteFailure naming the device.
                LoggerInstance.LogError(CallInfo.Site(), $"Write to target device '{targetDeviceName} ('{this.TargetDeviceId}')'" +
                    $" failed with exception '{ex}'.");
                this.PipelineCancellationTokenSource.Cancel();
                throw RcmReprotectAgentException.TargetDiskWriteFailure(targetDeviceName);
            }
        }

        private Task WriteAsync(
                            MemoryStream inputStream, 
                            DiskIo diskToWrite,
                            ChangeRecord change)
        {
            using (FileStream outputStream = new FileStream(
                diskToWrite.GetSafeFileHandle(),
                FileAccess.ReadWrite,
                131072,
                true))
            {
                outputStream.Seek((long)change.VolumeOffset, SeekOrigin.Begin);
                return outputStream.WriteAsync(inputStream.GetBuffer(), (int)change.FileOffset, (int)change.Length);
            }
        }

        /// <summary>
        /// Walks the records of all batches as one flat sequence and throws at the first record
        /// that is empty, ends past the target disk, ends past the source disk capacity, or has a
        /// smaller SequenceDelta or TimeDelta than the record before it. Equal deltas pass.
        /// </summary>
        private void ValidateChangeRecords(
                                    ulong targetDiskSize,
                                    List<List<ChangeRecord>> changeRecords)
        {
            // These hold the previous record's deltas. The first record has nothing to compare
            // against, which is why the recordNumber != 1 check below exists.
            uint currentSequenceNumberDelta = 0;
            uint currentTimeDelta = 0;
            uint recordNumber = 0;

            foreach (var batch in changeRecords)
            {
                foreach (var change in batch)
                {
                    // recordNumber is still zero-based at this point, while the sequence messages
                    // below print it after the increment.
                    if (change.Length == 0)
                    {
                        string errorMessage = $"Change record No: {recordNumber} contains change of zero length !!!\n" +
                                              $"Change record: {change}";
                        LoggerInstance.LogError(CallInfo.Site(), errorMessage);
                        throw RcmReprotectAgentException.ChangeRecordEmpty();
                    }

                    // disk should be able to hold the writes.
                    if (change.VolumeOffset > targetDiskSize || 
                        change.VolumeOffset + change.Length > targetDiskSize)
                    {
                        // Example: with a target size of 1000, VolumeOffset 900 and Length 200 end
                        // at 1100, which is past 1000, so this throws; VolumeOffset 800 with
                        // Length 200 ends exactly at 1000 and passes.
                        string errorMessage =
                            $"Change record No: {recordNumber} exceeds the target disk size !!!\n" +
                            $"Change record: {change}";
                        LoggerInstance.LogError(CallInfo.Site(), errorMessage);
                        throw RcmReprotectAgentException.WriteExceedsTargetDiskCapacity();
                    }

                    // The same bound, checked against the source capacity from the drain settings
                    // cast to ulong, so every record must fit on both disks.
                    if (change.VolumeOffset > (ulong)DrainLogSettings.SourceDiskCapacity ||
                        change.VolumeOffset + change.Length > (ulong)DrainLogSettings.SourceDiskCapacity)
                    {
                        string errorMessage =
                            $"Change record No: {recordNumber} exceeds the source disk size !!!\n" +
                            $"Change record: {change}";
                        LoggerInstance.LogError(CallInfo.Site(), errorMessage);
                        throw RcmReprotectAgentException.WriteExceedsSourceDiskCapacity();
                    }

                    // write should be sequential in one diff which are infact checked while loading
                    // the difffile, so just double checking.
                    recordNumber++;
                    // The counters are not reset per batch, so records are also compared across
                    // batch boundaries.
                    if (recordNumber != 1)
                    {
                        if (change.SequenceDelta < currentSequenceNumberDelta)
                        {
                            string errorMessage = $"Change record: '{recordNumber}' is not in sequence\n" +
                                                  $"as it contains non monontionic sequence ID.\n" +
                                                  $"Sequence number delta: '{change.SequenceDelta}'\n" +
                                                  $"Previous sequence number: '{currentSequenceNumberDelta}'.";
                            LoggerInstance.LogError(CallInfo.Site(), errorMessage);
                            throw RcmReprotectAgentException.ChangeRecordNotInSequence();
                        }

                        if (change.TimeDelta < currentTimeDelta)
                        {
                            string errorMessage = $"Change record: '{recordNumber}' is not in sequence\n" +
                                                  $"as it contains decreasing time delta.\n" +
                                                  $"Time delta: '{change.TimeDelta}'\n" +
                                                  $"Previous time delta: '{currentTimeDelta}'.";
                            LoggerInstance.LogError(CallInfo.Site(), errorMessage);
                            throw RcmReprotectAgentException.ChangeRecordNotInSequence();
                        }
                    }

                    // Updated after the checks so that the next record is compared against this
                    // one.
                    currentSequenceNumberDelta = change.SequenceDelta;
                    currentTimeDelta = change.TimeDelta;
                }
            }
        }

         // Opens the target disk after doing few pre-checks, like target disk id present? is it online? etc.
        private DiskIo GetTargetDevice(string targetDeviceId)
        {
            string targetDeviceName;

            // First verify that target device still exists.
            if (!DiskUtilities.EnumerateDiskIdentifiers().TryGetValue(
                                    targetDeviceId,
                                    out targetDeviceName))
            {
                // Target disk is missing.
                string errorString = $"Target disk '{this.TargetDeviceId}' is missing!!!" +
                    $"\nSource machine ID: '{this.SourceMachineId}' Source disk ID: '{this.SourceDeviceId}'" +
                     " Replication will be blocked.";
                // A missing disk is logged and then raised as TargetDeviceMissing with the source
                // machine name and the agent name; nothing has been opened at this point.
                LoggerInstance.LogError(CallInfo.Site(), errorString);

                // Throw
                throw RcmReprotectAgentException.TargetDeviceMissing(
                            targetDeviceId,
                            this.DrainLogSettings.SourceMachineName,
                            ServiceProperties.AgentFriendlyName);
            }

            // Built from the device name found by the enumeration lookup and the requested ID.
            DiskIo diskToWrite = new DiskIo(
                                    targetDeviceName,
                                    targetDeviceId);

            // Open the target disk for read-write.
            diskToWrite.Open(
                3221225472u,
                3u,
                IntPtr.Zero,
                3u,
                128u,
                IntPtr.Zero);

            // Only Offline and OfflineRW disks are used. An Offline disk is switched to OfflineRW,
            // and any other state, online included, throws TargetDiskIsOnline.
            switch (diskToWrite.GetDiskState())
            {
                case Win32NativeRoutines.DiskState.Offline:
                    // This will not make the disk online.
                    diskToWrite.OfflineRW();
                    break;

                case Win32NativeRoutines.DiskState.OfflineRW:
                    break;

                default:
                    // Is online or unable to find out, client should raise resync-required.
                    string errorString = $"Target device '{targetDeviceName} is online." +
                                    $"A resynchronization will be required.";
                    LoggerInstance.LogError(CallInfo.Site(), errorString);
                    throw RcmReprotectAgentException.TargetDiskIsOnline(targetDeviceName);
            }

            // Returned open; the caller's using block disposes it.
            return diskToWrite;
        }

        private void LogApplyStats(string diffFileName,
                                   List<List<ChangeRecord>> nonOverlappingBatches,
                                   ConcurrentDictionary<int, double> batchProcessingTime,
                                   DateTime batchesApplyStartTime,
                                   DateTime batchesApplyEndTime,
                                   double timeToPerformPreCheckInMilliseconds,
                                   double timeToWriteAllBatchesInMilliseconds,
                                   double timeToFlushInMilliseconds,
                                   double timeToCreateLocalFileInMilliseconds)
        {
            // Skipped entirely unless stats logging is on. When it is on, this builds one
            // BatchDetails per batch and reports the ApplyStats as a single JSON annotation.
            if (Tunables.IsApplyStatsLoggingEnabled)
            {
                var allBatchesDetails = new List<ApplyStats.BatchDetails>();
                int batchesCount = nonOverlappingBatches.Count;

                for (int i = 0; i < batchesCount; i++)
                {
                    var currentBatch = nonOverlappingBatches[i];
                    // GetOrAdd falls back to 0 for a batch with no recorded time, but every batch
                    // index is recorded before this runs.
                    var eachBatchDetails = new ApplyStats.BatchDetails()
                    {
                        TimeToWriteInMilliseconds = batchProcessingTime.GetOrAdd(i, default(double)),
                        BatchSize = currentBatch.Count,
                        WritesRandomenessPercentage = GetWriteRandomness(currentBatch)
                    };

                    allBatchesDetails.Add(eachBatchDetails);
                }

                var statsObj = new ApplyStats()
                {
                    FileName = diffFileName,
                    Batches = allBatchesDetails,
                    TimeToPerformPreCheckInMilliseconds = timeToPerformPreCheckInMilliseconds,
                    TimeToFlushInMilliseconds = timeToFlushInMilliseconds,
                    TimeToWriteAllBatchesInMilliseconds = timeToWriteAllBatchesInMilliseconds,
                    ApplyStartTime = batchesApplyStartTime,
                    ApplyEndTime = batchesApplyEndTime,
                    TimeToCreateLocalFileInMilliseconds = timeToCreateLocalFileInMilliseconds
                };

                RcmReprotectAgentMetrics.LogApplyStats(
                    new RcmReprotectAgentMetrics.ApplyStatsAnnotationType(
                        RcmDataContractUtils.JsonSerialize(statsObj)));
            }
        }

        /// <summary>
        /// Counts adjacent record pairs whose sparseness exceeds the threshold and returns that
        /// count as a percentage of the batch size. Example: 5 records with 2 flagged pairs give 2
        /// * 100.0 / 5 = 40. A single record gives 0; an empty batch gives 0 / 0, which is NaN for
        /// double.
        /// </summary>
        private double GetWriteRandomness(List<ChangeRecord> changeRecords)
        {
            int skipCount = 0;

            for (int i = 1; i < changeRecords.Count; i++)
            {
                var previousChangeRecord = changeRecords[i - 1];
                // The offset difference is taken as ulong and cast to long, the previous record's
                // length is added, and the absolute value of the sum is taken.
                long sparseness = Math.Abs((long)(changeRecords[i].VolumeOffset - previousChangeRecord.VolumeOffset) +
                                            previousChangeRecord.Length);

                if (sparseness > Tunables.SparsenessThresholdForWriteRandomness)
                {
                    skipCount++;
                }
            }

            return (skipCount * 100.0) / changeRecords.Count;
        }
    }
}
