using System.Threading.Tasks;



namespace RcmReprotectAgent.ChangeLogApplier.Deleter.Contract

{
    /// <summary>

    /// Interface representing the differential file deleter.

    /// </summary>

    public interface IDifferentialFileDeleter

    {
        /// <summary>
        /// The argument comes from IDifferentialFileApplier.ApplyDifferentialFileAsync, so a file
        /// reaches deletion only after its apply task has completed.
        /// </summary>
        System.Threading.Tasks.Task DeleteDifferentialFileAsync(RcmReprotectAgent.ChangeLogApplier.Deleter.Contract.IDifferentialFileToDelete differentialFileToDelete);

    }



    /// <summary>

    /// Interface representing the tunables / capabilities for deleter.

    /// </summary>

    public interface IDifferentialFileDeleterTunables

    {

        /// <summary>

        /// Whether to log metric for delete.

        /// </summary>

        bool IsDeleteStatsLoggingEnabled { get; }

    }



    /// <summary>

    /// Held while the file is pending deletion.

    /// </summary>

    public interface IDifferentialFileToDelete

    {
        /// <summary>
        /// Only the name is carried, so the deleter must locate the file from the name alone.
        /// </summary>
        string FileName { get; }

    }

}
