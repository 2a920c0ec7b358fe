/*
 * Holds fixed Windows-style path fragments for on-disk replication state: a resync marker name, an
 * applied-info directory name, a last-applied differential file name and the backslash separator.
 */
namespace RcmReprotectAgent.Service
{
    using System.Collections.Concurrent;
    using System.Security;
    using System.Security.Cryptography;
    using System.Xml.Serialization;
    using ChangeLogApplier.Applier.Contract;
    using ChangeLogApplier.Enumerator.Contract;
    using ErrorHandling;
    using LoggerInterface;
    using RcmContract;

    public static class ReplicationStateConstants
    {
        /// <summary>
        /// The leading backslash lets this be appended straight to a directory path, as can the
        /// directory name below.
        /// </summary>
        public const string ResyncRequiredFileName = @"\resyncRequired";
        public const string AppliedInfoDirectoryName = @"\AppliedInfo";
        /// <summary>
        /// Has no leading backslash, unlike the two names above.
        /// </summary>
        public const string FileContainingLastAppliedDiffInfo = @"cdplastprocessedfile.dat";
        public const string DirectoryDelimiter = "\\";
    }
}
