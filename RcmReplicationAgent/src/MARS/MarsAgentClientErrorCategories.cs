namespace RcmReplicationAgent.MARS
{
    /// <summary>
    /// Numeric values are explicit, so reordering members keeps their meaning; only Retry and
    /// NonImmediateRetryableError avoid a resync.
    /// </summary>
    public enum MarsAgentClientErrorCategories
    {
        Retry = 0, // this error might be transient so retry it 
        AutoResyncRequiredByProtSvc = 1, // RCM should consider this case as Resync required.
        AutoResyncRequiredByMarsAgent = 2, // RCM should consider this case as Resync required.
        ManualResyncRequired = 3, // RCM should consider this case as Resync required.
        NonImmediateRetryableError = 4, // We want to retry it later not immediately. 
    }
}
