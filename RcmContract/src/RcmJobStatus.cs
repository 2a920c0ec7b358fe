namespace RcmContract
{
    /// <summary>
    /// Describes constants for a job status
    /// </summary>
    public enum RcmJobStatus
    {
        /// <summary>
        /// Job block has not been scheduled
        /// </summary>
        None,

        /// <summary>
        /// Job block has completed
        /// </summary>
        Finished,

        /// <summary>
        /// Job block execution is in progress
        /// </summary>
        InProgress,

        /// <summary>
        /// Job block has failed
        /// </summary>
        Failed,
        
        /// <summary>
        /// Job block has cancelled
        /// </summary>
        Cancelled
    }
}
