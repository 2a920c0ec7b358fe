using System;





using System.Threading.Tasks;



using RcmReprotectAgent.ChangeLogApplier.Deleter.Contract;

using RcmReprotectAgent.ChangeLogApplier.Downloader.Contract;

using RcmReprotectAgent.ChangeLogApplier.Parser.Contract;

using RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract;



namespace RcmReprotectAgent.ChangeLogApplier.Applier.Contract

{
    /// <summary>
    /// SvEpochDiff repeats ChangeLogParserConstants.SvEpochDiff with the same value. Changing only
    /// one copy would make the two disagree.
    /// </summary>
    public static class DifferentialFileApplierConstants

    {

        /// <summary>

        /// SV epoch diff.

        /// </summary>

        public const ulong SvEpochDiff = 116444736000000000;



        /// <summary>

        /// Alignments to be used for Flat files.

        /// </summary>

        public const int Alignment = 512;

    }



    /// <summary>

    /// Interface representing the differential file applier.

    /// </summary>

    public interface IDifferentialFileApplier

    {
        /// <summary>
        /// The result type is what IDifferentialFileDeleter.DeleteDifferentialFileAsync accepts, so
        /// apply and delete chain directly, in the same order as ReadyToDelete then Deleted.
        /// </summary>
        System.Threading.Tasks.Task<RcmReprotectAgent.ChangeLogApplier.Deleter.Contract.IDifferentialFileToDelete> ApplyDifferentialFileAsync(RcmReprotectAgent.ChangeLogApplier.Applier.Contract.IReadyToApplyDifferentialFile readyToApplyDifferentialFile);

    }



    /// <summary>
    /// The size and count limits are uint, so the memory cap tops out at 4,294,967,295 bytes, just
    /// under 4 GiB. SparsenessThresholdForWriteRandomness is a long and is not bound by that cap.
    /// </summary>
    public interface IDifferentialFileApplierTunables

    {

        /// <summary>

        /// Whether to verify that I/O applied is consistent with the change details as observed by driver.

        /// </summary>

        bool CheckAndVerifyLogsAppliedDI { get; }



        /// <summary>

        /// Maximum I/O size to be issued during async I/O.

        /// </summary>

        uint MaxAsyncIoSize { get; }



        /// <summary>

        /// Limit on number of writes that will be outstanding.

        /// </summary>

        uint MaxAsyncWrites { get; }



        /// <summary>

        /// Maximum memory that can be consumed during async I/O.

        /// </summary>

        uint MaxMemoryUsageForAsyncIo { get; }



        /// <summary>

        /// Whether to flush disk write at certain points during the processing.

        /// </summary>

        bool IsDiskWriteFlushEnabled { get; }



        /// <summary>

        /// Whether to log metric for apply.

        /// </summary>

        bool IsApplyStatsLoggingEnabled { get; }



        /// <summary>

        /// This is being deliberatly added for lack of tuning capabilites.

        ///

        /// Only if the write chunk has target offsets dirty regions at a distance of more than the limit, will the writes

        /// be declared to be random.

        ///

        /// Initially useful for BMR where the difference between random and linear writes is not in per byte throughput,

        /// rather issuing the write calls sequentially or not.

        /// </summary>

        long SparsenessThresholdForWriteRandomness { get; }

    }



    /// <summary>

    /// Interface representing the differential file which is ready to be applied.

    /// Its IDisposable because the downloaded differential file is IDisposable (its got memory stream object).

    /// </summary>

    public interface IReadyToApplyDifferentialFile : IDisposable

    {

        /// <summary>

        /// Get the downloaded differential file object.

        /// </summary>

        RcmReprotectAgent.ChangeLogApplier.Downloader.Contract.IDownloadedDifferentialFile DownloadedDifferentialFile { get; }



        /// <summary>

        /// Get the parsed differential.

        /// </summary>

        RcmReprotectAgent.ChangeLogApplier.Parser.Contract.ParsedDifferentialMetadata ParsedDifferentialMetadata { get; }

    }

}
