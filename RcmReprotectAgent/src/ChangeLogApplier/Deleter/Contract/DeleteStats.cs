using System;

namespace RcmReprotectAgent.ChangeLogApplier.Deleter.Contract
{
    /// <summary>
    /// Timing of one file delete. TimeToDeleteBlobInMilliseconds is a separate setter and is not
    /// worked out from the start and end times here.
    /// </summary>
    public class DeleteStats
    {
        /// <summary>
        /// Initialize the member variables
        /// </summary>
        public DeleteStats()
        {
        }

        /// <summary>
        /// Gets and Sets differential file delete statitics.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Gets and Sets DeleteStartTime.
        /// </summary> 
        public DateTime DeleteStartTime { get; set; }

        /// <summary>
        /// Gets and Sets DeleteEndTime.
        /// </summary> 
        public DateTime DeleteEndTime { get; set; }

        /// <summary>
        /// Gets and Sets TimeToDeleteBlobInMilliseconds.
        /// </summary> 
        public double TimeToDeleteBlobInMilliseconds { get; set; }
    }
}
