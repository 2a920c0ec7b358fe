using BookmarkType = RcmReprotectAgent.ChangeLogApplier.Parser.Contract.BookmarkType;



using RcmReprotectAgent.ChangeLogApplier.Downloader.Contract;

using RcmReprotectAgent.ChangeLogApplier.Applier.Contract;



namespace RcmReprotectAgent.ChangeLogApplier.Parser.Contract

{
    /// <summary>

    /// Contract for differential file parser.

    /// </summary>

    public interface IDifferentialFileParser

    {

        /// <summary>

        /// Parses differential file stream and returns differential.

        /// </summary>

        /// <param name="downloadedDifferentialFile">Differential file stream instance.</param>

        /// <param name="settings">Differential parser setting object.</param>

        /// <returns>Differential instance if parsed successfully.</returns>

        RcmReprotectAgent.ChangeLogApplier.Applier.Contract.IReadyToApplyDifferentialFile Parse(RcmReprotectAgent.ChangeLogApplier.Downloader.Contract.IDownloadedDifferentialFile downloadedDifferentialFile, RcmReprotectAgent.ChangeLogApplier.Parser.Contract.DifferentialFileParserSettings settings);

    }



    /// <summary>

    /// Bookmark type

    /// </summary>

    public enum BookmarkType

    {

        /// <summary>

        /// Invalid type.

        /// </summary>

        Invalid,



        /// <summary>

        /// App consistent.

        /// </summary>

        AppConsistent,



        /// <summary>

        /// CrashConsistent.

        /// </summary>

        CrashConsistent,



        /// <summary>

        /// User defined.

        /// </summary>

        UserDefined

    }

}
