namespace RcmReprotectAgent.Utilities
{
    using System.IO;
    using RcmReprotectAgent.Service;

    /// <summary>
    /// Methods for accessing replication state on disk.
    /// </summary>
    public static class ReplicationStatePathUtils
    {
        /// <summary>
        /// Returns the path to the file where the last applied CDP record is recored.
        /// </summary>
        /// <param name="sourceMachineId">
        /// Source protected item arm Id.
        /// </param>
        /// <param name="diskId">
        /// IR disk Id.
        /// </param>
        /// <param name="replicationStateRootFolderPath">The root folder hosting the replication state directory.</param>
        /// <param name="replicationStateSubFolderPath">Sub-folder whose contents are to be preserved.</param>
        /// <returns >The full path of the replication state file.</returns>
        public static string GetAppliedInfoFilePath(
            string sourceMachineId,
            string diskId,
            string replicationStateRootFolderPath,
            string replicationStateSubFolderPath)
        {
            // The folder call also creates the directory, so the returned file path's parent
            // always exists. Example: folder X gives X, the separator, then
            // cdplastprocessedfile.dat.
            return string.Format(
                "{0}{1}{2}",
                ServiceProperties.Instance.CreateAndGetReplicationStateFolderPath(
                    sourceMachineId,
                    diskId,
                    replicationStateRootFolderPath,
                    replicationStateSubFolderPath),
                Path.DirectorySeparatorChar, 
                "cdplastprocessedfile.dat");
        }

        /// <summary>
        /// Returns the path to the file which defines whether resync is required.
        /// </summary>
        /// <param name="sourceMachineId">
        /// Source protected item arm Id.
        /// </param>
        /// <param name="diskId">
        /// IR disk Id.
        /// </param>
        /// <param name="replicationStateRootFolderPath">The root folder hosting the replication state directory.</param>
        /// <param name="replicationStateSubFolderPath">Sub-folder whose contents are to be preserved.</param>
        /// <returns >The full path of the replication state file.</returns>
        public static string GetResyncRequiredFilePath(
            string sourceMachineId,
            string diskId,
            string replicationStateRootFolderPath,
            string replicationStateSubFolderPath)
        {
            // The file name already starts with a backslash, so on Windows the result holds two
            // separators, as in X\\\resyncRequired; Windows path APIs generally accept this, but
            // any code that builds or compares this path must reproduce it exactly.
            return string.Format(
                "{0}{1}{2}",
                ServiceProperties.Instance.CreateAndGetReplicationStateFolderPath(
                    sourceMachineId,
                    diskId,                    
                    replicationStateRootFolderPath,
                    replicationStateSubFolderPath),
                Path.DirectorySeparatorChar,
                "\\resyncRequired");
        }
    }
}
