using System;





using System.Threading.Tasks;



using RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract;



namespace RcmReprotectAgent.ChangeLogApplier.Downloader.Contract

{
    /// <summary>

    /// Interface representing the differential file downloader.

    /// </summary>

    public interface IDifferentialFileDownloader

    {
        /// <summary>

        /// Reads and returns differential file stream.

        /// </summary>

        /// <param name="differentialFile">Differential file instance.</param>

        /// <returns>Returns asynchronous task of type Changelog file instance.</returns>

        System.Threading.Tasks.Task<RcmReprotectAgent.ChangeLogApplier.Downloader.Contract.IDownloadedDifferentialFile> DownloadAsync(RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract.IDifferentialFile differentialFile);

    }



    /// <summary>

    /// Interface representing the tunables for the downloader.

    /// </summary>

    public interface IDifferentialFileDownloaderTunables

    {

        /// <summary>

        /// Whether to enable the checksum (differential - md5 checksum) validation.

        /// </summary>

        bool IsChecksumValidationEnabled { get; }

    }



    /// <summary>

    /// Holds the stream for the downloaded differential file along with some meta data.

    /// Implements IDisposable, because the stream will be disposed when the differential file applier is done with it.

    /// </summary>

    public interface IDownloadedDifferentialFile : IDisposable

    {

        /// <summary>

        /// Gets the differential file instance.

        /// </summary>

        RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract.IDifferentialFile DifferentialFile { get; }



        /// <summary>

        /// Gets the stream location which holds the differential file.

        /// </summary>

        System.IO.MemoryStream Stream { get; }

    }

}
