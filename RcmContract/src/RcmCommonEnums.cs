namespace RcmContract
{
    /// <summary>
    /// CBT protection VM health issue codes
    /// </summary>
    public enum CbtProtectionVmHealthIssueCode
    {
        /// <summary>
        /// Replication cycle failed
        /// </summary>
        ReplicationCycleFailed,

        /// <summary>
        /// CBT re-sync is required
        /// </summary>
        CbtResyncRequired,
    }

    /// <summary>
    /// Appliance health issue code
    /// </summary>
    public enum ApplianceHealthIssueCode
    {
        /// <summary>
        /// Process server has missing heartbeat
        /// </summary>
        ProcessServerMissingHeartbeat,

        /// <summary>
        /// Process server is uninstalled
        /// </summary>
        ProcessServerUninstalled,

        /// <summary>
        /// MARS agent has missing heartbeat
        /// </summary>
        MarsAgentMissingHeartbeat,

        /// <summary>
        /// MARS agent is uninstalled
        /// </summary>
        MarsAgentAgentUninstalled,

        /// <summary>
        /// Reprotect agent has missing heartbeat
        /// </summary>
        ReprotectAgentMissingHeartbeat,

        /// <summary>
        /// Reprotect agent is uninstalled
        /// </summary>
        ReprotectAgentUninstalled,

        /// <summary>
        /// On-prem to azure replication agent has missing heartbeat
        /// </summary>
        OnPremToAzureReplicationAgentMissingHeartbeat,

        /// <summary>
        /// On-Prem to azure replication agent is uninstalled
        /// </summary>
        OnPremToAzureReplicationAgentUninstalled,

        /// <summary>
        /// RCM proxy has missing heartbeat
        /// </summary>
        RcmProxyMissingHeartbeat,

        /// <summary>
        /// RCM proxy is uninstalled
        /// </summary>
        RcmProxyUninstalled,

        /// <summary>
        /// Push install service has missing heartbeat
        /// </summary>
        PushInstallServiceMissingHeartbeat,

        /// <summary>
        /// Push install service is uninstalled
        /// </summary>
        PushInstallServiceUninstalled,
    }

    /// <summary>
    /// CBT protected VM Replication status
    /// </summary>
    public enum CbtProtectedVmReplicationStatus
    {
        /// <summary>
        /// Not defined
        /// </summary>
        NotDefined,

        /// <summary>
        /// Replication is progressing
        /// </summary>
        Replicating,

        /// <summary>
        /// Replication is paused
        /// </summary>
        Paused,

        /// <summary>
        /// Resume replication is initiated
        /// </summary>
        ResumeInitiated,

        /// <summary>
        /// Resume replication failed
        /// </summary>
        ResumeFailed,
    }

    /// <summary>
    /// CBT suspend replication option.
    /// </summary>
    public enum CbtSuspendReplicationOption
    {
        /// <summary>
        /// Suspend immediately.
        /// </summary>
        Immediate,

        /// <summary>
        ///  Suspend after completing the current replication cycle.
        /// </summary>
        Synchronize,

        /// <summary>
        /// Suspend after completing the current replication cycle and waking up from current sleep.
        /// </summary>
        Pause,
    }

    /// <summary>
    /// Extended Location Type for Azure to Onp-Prem Fail Over.
    /// </summary>
    public enum AzureToOnPremFailoverExtendedLocationType
    {
        /// <summary>
        /// AVS Location type.
        /// </summary>
        AvsOnPrem,
    }
}
