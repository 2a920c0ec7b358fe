using RcmReprotectAgent.ChangeLogApplier.Deleter.Contract;

namespace RcmReprotectAgent.ChangeLogApplier.Deleter.Impl
{
    /// <summary>
    /// Names one differential file to be deleted. The name includes its extension.
    /// </summary>
    public class DifferentialFileToDelete : IDifferentialFileToDelete
    {
        /// <summary>
        /// Initialize the member variables
        /// </summary>
        public DifferentialFileToDelete(string fileName)
        {
            FileName = fileName;
        }

        /// <summary>
        /// Gets the differential file name with extension.
        /// </summary>
        public string FileName { get; }
    }
}
