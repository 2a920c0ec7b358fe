namespace RcmContract
{
    /// <summary>
    /// Describes constants for a health issue code on the protection pair.
    /// </summary>
    public enum ProtectionPairHealthIssueCode
    {
        /// <summary>
        /// No heartbeat
        /// </summary>
        NoAgentHeartBeat,

        /// <summary>
        /// Agent is uninstalled for the source machine
        /// </summary>
        AgentUninstalled,

        /// <summary>
        /// Source machine is powered off
        /// </summary>
        VmPoweredOff,

        /// <summary>
        /// Source machine can't be found
        /// </summary>
        VmNotFound,

        /// <summary>
        /// Replication health assessment is deferred as target VM power up is in progress
        /// </summary>
        ReplicationHealthAssessmentDeferredPostPowerUp,

        /// <summary>
        /// Resync is waiting for source VM to be powered on
        /// </summary>
        ResyncWaitingForVmPowerOn,

        /// <summary>
        /// Resync is waiting for Agent to be reachable
        /// </summary>
        ResyncWaitingForAgentToBeReachable
    }
}
