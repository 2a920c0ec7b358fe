/*
 * Holds the statistics for one differential file apply, which the applier fills after all batches
 * are written and sends to metrics as JSON. There is one BatchDetails entry per written batch, in
 * batch order.
 */
using System;
using System.Collections.Generic;

namespace RcmReprotectAgent.ChangeLogApplier.Applier.Contract
{
    // Maintains the Apply stats.
    public class ApplyStats
    {
        // Differential file name
        public string FileName { get; set; }

        /// <summary>
        /// Reads Batches on every call, so it throws if Batches was never set.
        /// </summary>
        public int BatchCount { get { return Batches.Count; } }

        public DateTime ApplyStartTime { get; set; }

        public DateTime ApplyEndTime { get; set; }

        public double TimeToPerformPreCheckInMilliseconds { get; set; }

        public double TimeToWriteAllBatchesInMilliseconds { get; set; }

        public double TimeToFlushInMilliseconds { get; set; }

        public double TimeToCreateLocalFileInMilliseconds { get; set; }

        public List<BatchDetails> Batches { get; set; }

        public class BatchDetails
        {
            public int BatchSize { get; set; }
            public double TimeToWriteInMilliseconds { get; set; }
            /// <summary>
            /// The applier computes this as the number of flagged adjacent record pairs times 100,
            /// divided by the batch size.
            /// </summary>
            public double WritesRandomenessPercentage { get; set; }
        }
    }   
}
