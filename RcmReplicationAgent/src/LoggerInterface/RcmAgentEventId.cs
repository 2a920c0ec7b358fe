/*
 * Event identifiers in which success and informational events use 2xxx and failures 4xxx, while
 * the hundreds digit groups them: 0 for replication settings, 1 for sample operations, 2 for
 * service life cycle.
 */
namespace RcmReplicationAgent.LoggerInterface
{
    public enum RcmAgentEventId
    {
        FetchedReplicationSettings = 2001,
        LogContextMissingEvent = 4001,
        ExceptionFetchingReplicationSettings = 4002,
        ServiceStarted = 2201,
        ServiceStopped = 2202,
        ServiceConfigured = 2203,
        ServiceRegistered = 2204,
        WebProxyUpdated = 2205,
        ServiceUnregistered = 2206,
        ServiceUnconfigured = 2207,
        SampleLifeCycleErrorEvent = 4201,
        /// <summary>
        /// Life-cycle failures pair with successes of the same step, e.g. ServiceConfigured 2203
        /// with ServiceConfigurationFailed 4202.
        /// </summary>
        ServiceConfigurationFailed = 4202,
        ServiceRegisterationFailed = 4203,
        WebProxyUpdationFailed = 4204,
        ServiceUnregisterationFailed = 4205,
        ServiceUnconfigurationFailed = 4206,
        SampleOperationSuccessEvent = 2101,
        SampleOperationErrorEvent = 4101
    }
}
