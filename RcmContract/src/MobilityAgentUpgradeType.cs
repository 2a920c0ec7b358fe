namespace RcmContract
{
    /// <summary>
    /// Type of the upgrade - userTriggered or autoUpgrade. 
    /// </summary>
    public enum MobilityAgentUpgradeType
    {
        /// <summary>
        /// Upgrade is triggered by user
        /// </summary>
        UserTrigerred,

        /// <summary>
        /// User has opted in for auto-upgrade
        /// </summary>
        AutoUpgrade
    }
}
