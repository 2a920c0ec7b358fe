namespace RcmContract
{
    /// <summary>
    /// Describes constants for Mobility agent upgrade blocked reasons.
    /// </summary>
    public enum MobilityAgentUpgradeBlockedReason
    {
        /// <summary>
        /// Already on latest version
        /// </summary>
        AlreadyOnLatestVersion,

        /// <summary>
        /// Reboot required to complete driver update
        /// </summary>
        RebootRequired,

        /// <summary>
        /// No agent heartbeat
        /// </summary>
        AgentNoHeartbeat,

        /// <summary>
        /// No RCMProxy heartbeat
        /// </summary>
        RcmProxyNoHeartbeat,

        /// <summary>
        /// No ProcessServer heartbeat
        /// </summary>
        ProcessServerNoHeartbeat,

        /// <summary>
        /// Incompatible RCMProxy version
        /// </summary>
        IncompatibleRcmProxyVersion,

        /// <summary>
        /// Incompatible ProcessServer version
        /// </summary>
        IncompatibleProcessServerVersion,

        /// <summary>
        /// Not protected
        /// </summary>
        NotProtected,

        /// <summary>
        /// Unsupported protection scenario
        /// </summary>
        UnsupportedProtectionScenario,

        /// <summary>
        /// Distro not supported for upgrade
        /// </summary>
        DistroNotSupportedForUpgrade,

        /// <summary>
        /// Missing upgrade path
        /// </summary>
        MissingUpgradePath,

        /// <summary>
        /// Invalid agent version
        /// </summary>
        InvalidAgentVersion,

        /// <summary>
        /// Invalid driver version
        /// </summary>
        InvalidDriverVersion,

        /// <summary>
        /// Distro is not reported
        /// </summary>
        DistroIsNotReported,
    }
}
