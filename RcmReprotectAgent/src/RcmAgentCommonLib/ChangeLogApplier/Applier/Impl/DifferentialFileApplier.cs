/*
 * Applies one downloaded differential file's change records to a target disk and then deletes that
 * file from the change-log container. ApplyAndDeleteDifferentialFileAsync asks the replication
 * state manager whether to apply, skip or stop. On apply, it splits the records into
 * non-overlapping batches, opens the disk through GetTargetDevice, validates every record, writes
 * each batch from the in-memory input buffer, can re-read and hash-compare the result, flushes,
 * and records the file as applied before deleting it. The more-time callback runs before each
 * batch, write, verification and delete. Failures are logged, cancel the shared pipeline token
 * source and are rethrown.
 */
using Newtonsoft.Json;
using RcmAgentCommonLib.ChangeLogApplier.Applier.Contract;
using RcmAgentCommonLib.ChangeLogApplier.Enumerator.Contract;
using RcmAgentCommonLib.ChangeLogApplier.Parser.Contract;
using RcmAgentCommonLib.ChangeLogApplier.Utilities;
using RcmAgentCommonLib.Service;
using RcmAgentCommonLib.Storage.Contract;
using RcmAgentCommonLib.Utilities;
using RcmClientLib;
using RcmCommonUtils;
using RcmContract;
using RcmReprotectAgent.ErrorHandling;
using RcmReprotectAgent.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LoggerInterface;

namespace RcmAgentCommonLib.ChangeLogApplier.Applier.Impl
{
    public class DifferentialFileApplier : IDifferentialFileApplier
    {
        protected ILogger LoggerInstance { get; }

        private IDrainActionHandlerTunables Tunables { get; }

        private IServiceProperties ServiceProperties { get; }

        private ILogFileContainer ChangeLogContainer { get; }

        private string SourceMachineId { get; }

        private string SourceDeviceId { get; }

        private string TargetDeviceId { get; }

        private IReplicationStateManager ReplicationStateManager { get; }

        private ReprotectAgentDrainLogSettings DrainLogSettings { get; }

        /// <summary>
        /// Shared with the rest of the pipeline; this class cancels it on every failure path so
        /// other stages stop as well.
        /// </summary>
        private CancellationTokenSource PipelineCancellationTokenSource { get; }

        /// <summary>
        /// Observed only between batches, so a batch that has started is written in full before a
        /// cancellation takes effect.
        /// </summary>
        private CancellationToken CancellationToken { get; }

        /// <summary>
        /// Polled with a zero timeout and never reset here, so once it is set, every later apply
        /// attempt cancels at its first batch.
        /// </summary>
        private ManualResetEvent SettingsChangedEvent { get; }

        /// <summary>
        /// Invoked before each batch, each record write, each verified record and each delete, so
        /// long applies keep extending their allowed time.
        /// </summary>
        private Action RequestMoreTimeCallback { get; }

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
            IDrainActionHandlerTunables serviceTunables,
            IServiceProperties serviceProperties,
            ILogger loggerInstance,
            Action requestMoreTimeCallback)
        {
            ChangeLogContainer = changeLogContainer;
            SourceMachineId = sourceMachineId;
            SourceDeviceId = sourceDeviceId;
            TargetDeviceId = targetDeviceId;
            ReplicationStateManager = replicationStateManager;
            DrainLogSettings = drainLogSettings;
            PipelineCancellationTokenSource = pipelineCancellationTokenSource;
            CancellationToken = cancellationToken;
            SettingsChangedEvent = settingsChangedEvent;
            Tunables = serviceTunables;
            ServiceProperties = serviceProperties;
            LoggerInstance = loggerInstance;
            RequestMoreTimeCallback = requestMoreTimeCallback;
        }

        /// <summary>
        /// Deletion happens only after a successful apply or a skip, so a file that fails part way
        /// stays in the container. The outer catch also sees exceptions thrown on purpose by the
        /// Stop and resync cases.
        /// </summary>
        public async Task ApplyAndDeleteDifferentialFileAsync(IReadyToApplyDifferentialFile readyToApplyDifferentialFile)
        {
            try
            {
                var diffFile = readyToApplyDifferentialFile.DownloadedDifferentialFile.DifferentialFile;
                var parsedDiffFile = readyToApplyDifferentialFile.ParsedDifferentialMetadata;
                var inputStream = readyToApplyDifferentialFile.DownloadedDifferentialFile.Stream;
                LoggerInstance.LogInfo(
                    $"Applying '{diffFile.DifferentialFileName}' to target device '{TargetDeviceId}''.");

                // The returned ApplyType picks one of the switch cases; resync details are only
                // used by StopAndSetResyncRequired.
                var applyDetails =
                    ReplicationStateManager.GetDifferentialApplyDetails(readyToApplyDifferentialFile,
                        DrainLogSettings);
                switch (applyDetails.ApplyType)
                {
                    case DifferentialApplyType.Apply:
                        List<List<ChangeRecord>> nonOverlappingBatches;
                        // The tunables bound how many writes, how much memory and how large an I/O
                        // each batch may use; the result comes back through the out parameter.
                        ChangeLogApplierUtilities.ConstructNonOverlappingChangeRecords(
                            parsedDiffFile.ChangeRecords,
                            Tunables.MaxAsyncWrites,
                            Tunables.MaxMemoryUsageForAsyncIo,
                            Tunables.MaxAsyncIoSize,
                            out nonOverlappingBatches);

                        // Starts as the device ID and is replaced by the opened device's name, so
                        // the state update below records the name that was actually written.
                        var targetDeviceName = TargetDeviceId;
                        using (var diskToWrite = GetTargetDevice(TargetDeviceId))
                        {
                            targetDeviceName = diskToWrite.FileOrDeviceName;
                            // The stream wraps the disk's handle with a 131072-byte buffer; both
                            // using blocks dispose the stream and then the disk before the state
                            // is updated.
                            using (var outputStream = new FileStream(diskToWrite.GetSafeFileHandle(), FileAccess.ReadWrite, 131072))
                            {
                                var targetDiskSize = diskToWrite.GetDiskSize();
                                // Every record is checked before any write, so one bad record
                                // rejects the whole file and leaves the disk untouched.
                                ValidateChangeRecords(targetDiskSize, nonOverlappingBatches);

                                foreach (var batch in nonOverlappingBatches)
                                {
                                    RequestMoreTimeCallback();
                                    // A zero-timeout wait only tests whether the event is
                                    // signalled, without blocking.
                                    if (SettingsChangedEvent.WaitOne(0))
                                    {
                                        var err =
                                            $"Received settings changed notification." +
                                            $"Cancelling file '{diffFile.DifferentialFileName}' apply operation.";
                                        LoggerInstance.LogWarning(err);
                                        // Unlike the plain cancellation check below, a settings
                                        // change also cancels the whole pipeline.
                                        PipelineCancellationTokenSource.Cancel();
                                        throw new OperationCanceledException(err);
                                    }

                                    if (CancellationToken.IsCancellationRequested)
                                    {
                                        var err =
                                            $"Received cancellation request." +
                                            $"Cancelling file '{diffFile.DifferentialFileName}' apply operation.";
                                        LoggerInstance.LogWarning(err);
                                        throw new OperationCanceledException(err);
                                    }

                                    await ApplyChangeRecordsInABatchToTargetDeviceAsync(diffFile.DifferentialFileName,
                                        diskToWrite.FileOrDeviceName, inputStream, outputStream, batch);
                                }

                                // Runs before Flush(true) and reads back through the same stream
                                // that wrote the data.
                                VerifyDataIntegrity(inputStream, outputStream, nonOverlappingBatches);

                                outputStream.Flush(true);
                            }
                        }

                        // Recorded before the delete, so if the delete then fails, the file is
                        // still marked as applied.
                        ReplicationStateManager.UpdateLastAppliedDifferentialInfo(targetDeviceName,
                            readyToApplyDifferentialFile, DrainLogSettings);

                        await DeleteDifferentialFileAsync(diffFile);
                        return;

                    case DifferentialApplyType.Skip:
                        // Skipped files are deleted without writing to the disk or updating the
                        // last-applied state.
                        await DeleteDifferentialFileAsync(diffFile);
                        return;

                    case DifferentialApplyType.Stop:
                        LoggerInstance.LogError("Cannot apply differentials further.");
                        PipelineCancellationTokenSource.Cancel();
                        throw new OperationCanceledException();

                    case DifferentialApplyType.StopAndSetResyncRequired:
                        LoggerInstance.LogError("Cannot apply differentials further, setting resync required " +
                                                $"with details: '{applyDetails.ResyncRequiredDetails}'.");
                        // Throws the resync exception; the return after it is not reached when the
                        // call throws.
                        applyDetails.ResyncRequiredDetails.ThrowResyncRequiredException();
                        return;

                    default:
                        var errMessage = "Forgot to add handler for " +
                                         $"'{applyDetails.ApplyType}'.";
                        LoggerInstance.LogError(errMessage);
                        throw new NotImplementedException(errMessage);
                }
            }
            catch (Exception exception)
            {
                // `throw;` keeps the original exception and stack, so callers see the specific
                // failure and not a wrapper.
                LoggerInstance.LogException(exception);
                PipelineCancellationTokenSource.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Unless the tunable is exactly true, nothing is checked. Otherwise each record's disk
        /// range is read back and its MD5 is compared with the MD5 of the same bytes in the input
        /// buffer.
        /// </summary>
        private void VerifyDataIntegrity(MemoryStream inputStream, FileStream targetDeviceStream,
            List<List<ChangeRecord>> nonOverlappingBatches)
        {
            if (Tunables.CheckAndVerifyLogsAppliedDI == true)
            {
                foreach (var batch in nonOverlappingBatches)
                {
                    foreach (var change in batch)
                    {
                        RequestMoreTimeCallback();
                        // A fresh buffer sized to the record is allocated for each record.
                        byte[] changeRecordArray = new byte[change.Length];

                        targetDeviceStream.Seek(((long)change.VolumeOffset), SeekOrigin.Begin);
                        targetDeviceStream.Read(changeRecordArray, 0, (int)change.Length);

                        // One MD5 instance per record is used to compute both hashes.
                        using (MD5 md5 = MD5.Create())
                        {
                            var hashOfChangeRecord = RcmUtilities.ComputeHash(md5, changeRecordArray, 0, changeRecordArray.Length);

                            // GetBuffer exposes the stream's underlying array, so FileOffset
                            // indexes it directly, as the writes do.
                            var hashOfChangeInDiffFile = RcmUtilities.ComputeHash(md5,
                                   inputStream.GetBuffer(), (int)change.FileOffset, (int)change.Length);

                            // Any nonzero comparison result counts as a mismatch and fails the
                            // whole file.
                            if (String.Compare(hashOfChangeRecord, hashOfChangeInDiffFile) != 0)
                            {
                                var err = $"MD5 hash computed from the input change record " +
                                        $"'{hashOfChangeInDiffFile}' did not match with the hash computed " +
                                        $"from the changes applied to the disk '{hashOfChangeRecord}' for the same change " +
                                        $"record: {change}";
                                LoggerInstance.LogError(err);

                                throw RcmReprotectAgentException.ChangeRecordDataIntegrityValidationFailed();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the change-log file's name is passed to the container; a failed delete aborts the
        /// pipeline, because otherwise an applied file would stay behind.
        /// </summary>
        private async Task DeleteDifferentialFileAsync(IDifferentialFile diffFile)
        {
            try
            {
                RequestMoreTimeCallback();
                await ChangeLogContainer.DeleteFileAsync(diffFile.ChangeLogFile.Name);
            }
            catch (Exception exception)
            {
                LoggerInstance.LogException(exception,
                    $"Deletion of '{diffFile.ChangeLogFile.Name}' failed, " +
                    $"aborting the pipleine.");
                PipelineCancellationTokenSource.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Writes records one after another: seek to VolumeOffset, then write Length bytes taken
        /// from the input buffer at FileOffset. Example: FileOffset 4096, Length 512, VolumeOffset
        /// 1048576 writes buffer bytes 4096–4607 to disk bytes 1048576–1049087.
        /// </summary>
        private async Task ApplyChangeRecordsInABatchToTargetDeviceAsync(string fileNameAsMessageParameter,
            string targetDeviceName,
            MemoryStream inputStream, FileStream outputStream,
            List<ChangeRecord> batch)
        {
            try
            {
                foreach (var change in batch)
                {
                    RequestMoreTimeCallback();

                    outputStream.Seek((long)change.VolumeOffset, SeekOrigin.Begin);
                    await outputStream.WriteAsync(inputStream.GetBuffer(), (int)change.FileOffset,
                        (int)change.Length);
                }

                return;
            }
            catch (Exception exception)
            {
                LoggerInstance.LogError("Write to target device " +
                                        $"'{targetDeviceName} ('{TargetDeviceId}')'" +
                                        $" failed with exception '{exception}'.");
                PipelineCancellationTokenSource.Cancel();
                throw RcmReprotectAgentException.TargetDiskWriteFailure(targetDeviceName);
            }
        }

        /// <summary>
        /// Checks run in order for each record: nonzero length, end within the target disk, end
        /// within the source capacity, then sequence and time deltas that never decrease. Records
        /// are checked in the same batch order used for writing.
        /// </summary>
        private void ValidateChangeRecords(ulong targetDiskSize, List<List<ChangeRecord>> changeRecords)
        {
            var prevSequenceId = 0U;
            var prevTimeDelta = 0U;
            var index = 0U;
            foreach (var batch in changeRecords)
            {
                foreach (var change in batch)
                {
                    // The index in this and the size messages is zero-based, because it is
                    // incremented only after the size checks.
                    if (change.Length == 0)
                    {
                        var err = $"Change record No: {index} contains change of zero length !!!\n" +
                                  $"Change record: {change}";

                        LoggerInstance.LogError(err);
                        throw RcmReprotectAgentException.ChangeRecordEmpty();
                    }

                    // An end exactly equal to the size is allowed. Example: size 1000,
                    // VolumeOffset 900, Length 100 ends at 1000 and passes; Length 101 ends at
                    // 1001 and throws.
                    if (change.VolumeOffset > targetDiskSize ||
                        ((change.VolumeOffset + change.Length) > targetDiskSize))
                    {
                        var err = $"Change record No: {index} exceeds the target disk size !!!\n" +
                                  $"Change record: {change}";

                        LoggerInstance.LogError(err);
                        throw RcmReprotectAgentException.WriteExceedsTargetDiskCapacity();
                    }

                    // The same end-of-range rule applies against the source capacity from the
                    // drain settings, so a write must fit both disks.
                    if (change.VolumeOffset > (ulong)DrainLogSettings.SourceDiskCapacity ||
                        ((change.VolumeOffset + change.Length) > (ulong)DrainLogSettings.SourceDiskCapacity))
                    {
                        var err = $"Change record No: {index} exceeds the source disk size !!!\n" +
                                  $"Change record: {change}";

                        LoggerInstance.LogError(err);
                        throw RcmReprotectAgentException.WriteExceedsSourceDiskCapacity();
                    }

                    index++;
                    // The first record has nothing to compare with, so only records after it are
                    // checked; the ordering messages therefore carry a one-based index.
                    if (index != 1)
                    {
                        // Equal deltas pass. Example: sequence deltas 5, 5, 7 pass; 5 followed by
                        // 4 fails at record 2.
                        if (change.SequenceDelta < prevSequenceId)
                        {
                            var err = $"Change record: '{index}' is not in sequence\n" +
                                      $"as it contains non monontionic sequence ID.\n" +
                                      $"Sequence number delta: '{change.SequenceDelta}'\n" +
                                      $"Previous sequence number: '{prevSequenceId}'.";
                            LoggerInstance.LogError(err);
                            throw RcmReprotectAgentException.ChangeRecordNotInSequence();
                        }

                        if (change.TimeDelta < prevTimeDelta)
                        {
                            var err = $"Change record: '{index}' is not in sequence\n" +
                                      $"as it contains decreasing time delta.\n" +
                                      $"Time delta: '{change.TimeDelta}'\n" +
                                      $"Previous time delta: '{prevTimeDelta}'.";
                            LoggerInstance.LogError(err);
                            throw RcmReprotectAgentException.ChangeRecordNotInSequence();
                        }
                    }

                    // These carry across batch boundaries, so ordering is checked over the whole
                    // file and not just within each batch.
                    prevSequenceId = change.SequenceDelta;
                    prevTimeDelta = change.TimeDelta;
                }
            }
        }

        /// <summary>
        /// Resolves the device ID to an internal name and opens it. A disk that is Offline is
        /// switched to offline read-write, one already in OfflineRW is used as it is, and any other
        /// state throws TargetDiskIsOnline. The caller disposes the returned object.
        /// </summary>
        private DiskIo GetTargetDevice(string targetDeviceId)
        {
            Dictionary<string, string> volumeNames = DiskUtilities.EnumerateDiskIdentifiers();
            // An ID that the enumeration does not list is treated as a missing disk, which throws
            // and blocks replication.
            if (!volumeNames.TryGetValue(targetDeviceId, out string internalName))
            {
                LoggerInstance.LogError($"Target disk '{TargetDeviceId}' is missing!!!\n" +
                                        $"Source machine ID: '{SourceMachineId}' " +
                                        $"Source disk ID: '{SourceDeviceId}' " +
                                        $"Replication will be blocked.");
                throw RcmReprotectAgentException.TargetDeviceMissing(targetDeviceId, DrainLogSettings.SourceMachineName,
                    ServiceProperties.AgentFriendlyName);
            }

            var diskIo = new DiskIo(internalName, targetDeviceId);
            diskIo.Open(0xC0000000u, 3u, IntPtr.Zero,
                3u, 128u, IntPtr.Zero);

            Win32NativeRoutines.DiskState diskOpenState = diskIo.GetDiskState();
            if (diskOpenState == Win32NativeRoutines.DiskState.Offline)
            {
                diskIo.OfflineRW();
            }
            else if (diskOpenState != Win32NativeRoutines.DiskState.OfflineRW)
            {
                LoggerInstance.LogError($"Target device '{internalName} is online." +
                                        $"A resynchronization will be required.");
                throw RcmReprotectAgentException.TargetDiskIsOnline(internalName);
            }

            return diskIo;
        }
    }
}
