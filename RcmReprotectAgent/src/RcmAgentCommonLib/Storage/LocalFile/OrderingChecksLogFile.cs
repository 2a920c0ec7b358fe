using System;
using RcmAgentCommonLib.Storage.Contract;

namespace RcmAgentCommonLib.Storage.LocalFile
{
    /// <summary>
    /// A change log file known by name only (e.g. the last applied one, kept in the replication
    /// state), for ordering checks; it has no content.
    /// </summary>
    public class OrderingChecksLogFile : IChangeLogFile
    {
        public OrderingChecksLogFile(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        public string ProcessingState => null;

        public ulong PayloadSize => 0;

        public IFileReader GetReader()
        {
            throw new NotSupportedException($"'{this.Name}' is known by name only.");
        }
    }
}
