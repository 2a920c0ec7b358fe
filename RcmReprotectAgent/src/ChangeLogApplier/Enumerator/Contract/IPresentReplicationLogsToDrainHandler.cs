using System.Collections.Generic;

using System.Linq;




namespace RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract

{
    /// <summary>

    /// Contract for differential files enumerator.

    /// </summary>

    public interface IPresentReplicationLogsToDrainHandler

    {

        /// <summary>

        /// Returns list of files from the storage container starting from a given file.

        /// </summary>

        /// <param name="drainInput">Drain input instance.</param>

        /// <returns>Returns list of differential files to present.</returns>

        List<RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract.IDifferentialFile> GetLogsToPresent(PresentReplicationLogsToDrainInput drainInput, uint maxLogFileCount);

    }

}
