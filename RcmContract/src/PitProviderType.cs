namespace RcmContract
{
    /// <summary>
    /// Describes constants for a PIT provider type.
    /// </summary>
    public enum PitProviderType
    {
        /// <summary>
        /// Describes an Azure Site Recovery CBT PIT provider type.
        /// </summary>
        VMwareCbt,

        /// <summary>
        /// Describes an Azure to Azure PIT provider type.
        /// </summary>
        AzureToAzure,

        /// <summary>
        /// Describes an OnPrem to Azure PIT provider type.
        /// </summary>
        OnPremToAzure
    }
}
