namespace RcmReprotectAgent.Constants
{
    /// <summary>
    /// Class containing constants for the Agent settings.
    /// </summary>
    public static class WellKnownActivityId
    {
        /// <summary>
        /// ActivityId used for creating MDS clients from the RcmReprotectAgentService.
        /// </summary>
        public const string RcmReprotectAgentServiceActivityId = "CA491AFA-B95E-4DD8-BF73-B2AF16431937";

        /// <summary>
        /// ActivityId used for creating MDS clients from the SyncActionHandler.
        /// </summary>
        public const string SyncActionHandlerActivityId = "A5DE6BAE-522F-4C39-9624-119C56898CCE";

        /// <summary>
        /// ActivityId used for creating MDS clients from the DrainActionHandler.
        /// </summary>
        public const string DrainActionHandlerActivityId = "B933BED5-555F-4082-9E91-D573BBB05F16";

        /// <summary>
        /// ActivityId used for creating MDS clients from the ReportVmHealthActionHandler.
        /// </summary>
        public const string ReportVmHealthActionHandlerActivityId = "71AF9632-FB8D-4275-9595-7EE629A7543B";
    }

    /// <summary>
    /// Operation, for which metrics are logged.
    /// </summary>
    public enum WellKnownOperation
    {
        /// <summary>
        /// Enumerate operation.
        /// </summary>
        Enumerate = 0,

        /// <summary>
        /// Download operation.
        /// </summary>
        Download = 1,

        /// <summary>
        /// Parse operation.
        /// </summary>
        Parse = 2,

        /// <summary>
        /// Apply operation.
        /// </summary>
        Apply = 3,

        /// <summary>
        /// Replication cycle operation.
        /// </summary>
        FinalReplicationCycle = 4,

        /// <summary>
        /// Delete stale files operation.
        /// </summary>
        DeleteStaleFiles = 5,

        /// <summary>
        /// Delete file operation.
        /// </summary>
        DeleteDifferential = 6,
    }
}
