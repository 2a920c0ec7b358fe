namespace RcmReprotectAgent.Service
{
    /// <summary>
    /// Resync-required error codes that ResyncRequiredDetails.ThrowResyncRequiredException knows.
    /// </summary>
    public static class ResyncReasonCode
    {
        public const string MissingDifferentialSyncFiles = "MissingDifferentialSyncFiles";
        public const string DiffPriorToProcessedFile = "DiffPriorToProcessedFile";
        public const string OutofOrderDifferrentialDueToS2CommitFailure = "OutofOrderDifferrentialDueToS2CommitFailure";
        public const string ResyncRequiredBySourceAgent = "ResyncRequiredBySourceAgent";
        public const string SlowReplication = "SlowReplication";

        /// <summary>
        /// Not one of the codes above, so it gives the generic resync-required error.
        /// </summary>
        public const string ResyncRequiredUnknownReason = "ResyncRequiredUnknownReason";
    }
}
