using System;
using System.Linq;
using LoggerInterface;
using RcmAgentCommonLib.Storage.Contract;
using RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract;

namespace RcmReprotectAgent.ChangeLogApplier.Enumerator.Impl
{
    /// <summary>
    /// A differential file whose ordering fields come from its name. The name, up to its first
    /// '.', ends with ten '_'-separated fields:
    /// EndTime_EndTimeSequenceNumber_ContinuationId_PrevEndTime_PrevEndTimeSequenceNumber_
    /// PrevContinuationId_WriteOrderMode_IsEndContinuation_IsContainingSplitIoChanges_CxTimestamp,
    /// flags as 1 or 0; anything before them is a free prefix, e.g. "diff_200_20_0_100_10_0_W_1_0_200.dat"
    /// (ends at time 200, sequence 20; the previous file ended at 100, 10). Names with the numbers
    /// zero-padded to one width list (by name) in apply order.
    /// </summary>
    public class DifferentialFile : IDifferentialFile
    {
        private const int FieldCount = 10;

        public DifferentialFile(IChangeLogFile changeLogFile, ILogger logger)
        {
            this.ChangeLogFile = changeLogFile;
            string[] fields = $"{changeLogFile.Name}".Split('.')[0].Split('_');
            if (fields.Length < FieldCount)
            {
                string message = $"'{changeLogFile.Name}' is not a differential file name.";
                logger.LogError(CallInfo.Site(), message);
                throw new FormatException(message);
            }

            fields = fields.Skip(fields.Length - FieldCount).ToArray();
            this.EndTime = ulong.Parse(fields[0]);
            this.EndTimeSequenceNumber = ulong.Parse(fields[1]);
            this.ContinuationId = uint.Parse(fields[2]);
            this.PrevEndTime = ulong.Parse(fields[3]);
            this.PrevEndTimeSequenceNumber = ulong.Parse(fields[4]);
            this.PrevContinuationId = uint.Parse(fields[5]);
            this.WriteOrderMode = fields[6];
            this.IsEndContinuation = fields[7] == "1";
            this.IsContainingSplitIoChanges = fields[8] == "1";
            this.CxTimestamp = ulong.Parse(fields[9]);
        }

        public IChangeLogFile ChangeLogFile { get; }

        public string DifferentialFileName => this.ChangeLogFile.Name;

        public ulong PayloadSize => this.ChangeLogFile.PayloadSize;

        public ulong PrevEndTime { get; set; }

        public ulong PrevEndTimeSequenceNumber { get; set; }

        public uint PrevContinuationId { get; set; }

        public ulong EndTime { get; set; }

        public ulong EndTimeSequenceNumber { get; set; }

        public uint ContinuationId { get; set; }

        public string WriteOrderMode { get; set; }

        public bool IsEndContinuation { get; set; }

        public ulong CxTimestamp { get; set; }

        public bool IsContainingSplitIoChanges { get; set; }

        /// <summary>
        /// Apply order: by end time, then end sequence number, then continuation id.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as IDifferentialFile ?? throw new ArgumentException("Not a differential file.", nameof(obj));
            int result = this.EndTime.CompareTo(other.EndTime);
            result = result != 0 ? result : this.EndTimeSequenceNumber.CompareTo(other.EndTimeSequenceNumber);
            return result != 0 ? result : this.ContinuationId.CompareTo(other.ContinuationId);
        }

        public override string ToString()
        {
            return this.DifferentialFileName;
        }
    }
}
