using System;



using RcmAgentCommonLib.Storage.Contract;



namespace RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract

{

    /// <summary>

    /// Interface representing the differential file name.

    /// </summary>

    public interface IDifferentialFile : IComparable

    {
        /// <summary>
        /// Gets the source change log file.
        /// </summary>
        IChangeLogFile ChangeLogFile { get; }

        /// <summary>

        /// Gets the differential file name.

        /// </summary>

        string DifferentialFileName { get; }

        /// <summary>

        /// Gets the payload size.

        /// </summary>

        ulong PayloadSize { get; }

        /// <summary>

        /// Gets or sets the prev end time.

        /// </summary>

        ulong PrevEndTime { get; set; }

        /// <summary>

        /// Gets or sets the prev end time sequence number.

        /// </summary>

        ulong PrevEndTimeSequenceNumber { get; set; }

        /// <summary>

        /// Gets or sets the previous continuation id.

        /// </summary>

        uint PrevContinuationId { get; set; }

        /// <summary>

        /// Gets or sets the end time.

        /// </summary>

        ulong EndTime { get; set; }



        /// <summary>

        /// Gets or sets the end time sequence number.

        /// </summary>

        ulong EndTimeSequenceNumber { get; set; }



        /// <summary>

        /// Gets or sets the continuation id.

        /// </summary>

        uint ContinuationId { get; set; }



        /// <summary>

        /// Gets or sets the write order mode.

        /// </summary>

        string WriteOrderMode { get; set; }



        /// <summary>

        /// Gets or sets a value indicating whether it is end of the continuation or not.

        /// </summary>

        bool IsEndContinuation { get; set; }



        /// <summary>

        /// Gets or sets the timestamp when change is written to disk.

        /// </summary>

        ulong CxTimestamp { get; set; }



        /// <summary>

        /// Gets or sets a value indicating whether the file contains split io changes or not.

        /// </summary>

        bool IsContainingSplitIoChanges { get; set; }        

    }

}
