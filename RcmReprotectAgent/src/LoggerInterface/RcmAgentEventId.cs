namespace RcmReprotectAgent.LoggerInterface
{
    /// <summary>
    /// EventId for the operation event. Each operation event should have a unique EventId
    /// </summary>
    public enum RcmAgentEventId
    {
        /// <summary>
        /// Values are grouped by range: 2xxx for success events and 4xxx for error events, with the
        /// hundreds digit separating the operation groups. Each value must stay unique, so a new
        /// event needs an unused number in its range.
        /// </summary>
        FetchedReplicationSettings = 2001,

        LogContextMissingEvent = 4001,
        ExceptionFetchingReplicationSettings = 4002,

        SampleLifeCycleErrorEvent = 4201,

        SampleOperationSuccessEvent = 2101,

        SampleOperationErrorEvent = 4101,
    }
}
