using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RcmAgentCommonLib.Storage.Contract
{
    /// <summary>
    /// Hands out the current shared access URI of a log container; it may change while a run goes on.
    /// </summary>
    public interface IContainerSharedAccessProvider
    {
        Uri GetSharedAccessUri(string storageAccountArmId, string containerName);
    }

    public interface IStorageAdapter
    {
        ILogFileContainer GetLogFileContainer(string storageAccountArmId, string containerName);
    }

    /// <summary>
    /// The container the source uploads its change log files to.
    /// </summary>
    public interface ILogFileContainer
    {
        /// <summary>
        /// Lists one page of change log files, in name order, starting at continuationToken (null for
        /// the first page); nextContinuationToken is null after the last page. Files that lack the
        /// change log metadata go to unexpectedFilesCallback instead.
        /// </summary>
        List<IChangeLogFile> EnumerateLogFiles(
            object continuationToken,
            out object nextContinuationToken,
            Action heartbeatCallback,
            Action<List<IFile>> unexpectedFilesCallback);

        /// <summary>
        /// A file already gone counts as deleted.
        /// </summary>
        Task DeleteFileAsync(string fileName);
    }

    public interface IFile
    {
        string Name { get; }
    }

    public interface IChangeLogFile : IFile
    {
        /// <summary>
        /// "Completed" once the source has finished uploading the file.
        /// </summary>
        string ProcessingState { get; }

        /// <summary>
        /// Bytes of the file that hold the differential; the stored file may be longer (padding).
        /// </summary>
        ulong PayloadSize { get; }

        IFileReader GetReader();
    }

    public interface IFileReader
    {
        /// <summary>
        /// Reads input.Length bytes from input.FileOffset into input.Buffer at input.BufferOffset.
        /// </summary>
        Task ReadAsync(ReadFileAsyncInput input);
    }

    public class ReadFileAsyncInput
    {
        public ReadFileAsyncInput(byte[] buffer, int bufferOffset, ulong fileOffset, ulong length, bool isChecksumValidationEnabled)
        {
            this.Buffer = buffer;
            this.BufferOffset = bufferOffset;
            this.FileOffset = fileOffset;
            this.Length = length;
            this.IsChecksumValidationEnabled = isChecksumValidationEnabled;
        }

        public byte[] Buffer { get; }

        public int BufferOffset { get; }

        public ulong FileOffset { get; }

        public ulong Length { get; }

        public bool IsChecksumValidationEnabled { get; }
    }
}
