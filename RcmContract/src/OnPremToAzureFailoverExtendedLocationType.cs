namespace RcmContract
{
    /// <summary>
    /// Describes constants for OnPrem to Azure extended failover location type.
    /// </summary>
    public enum OnPremToAzureFailoverExtendedLocationType
    {
        /// <summary>
        /// Describes Azure AVS location type.
        /// </summary>
        AzureAvs
    }
}
