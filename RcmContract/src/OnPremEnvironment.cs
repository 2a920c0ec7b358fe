namespace RcmContract
{
    /// <summary>
    /// Describes constants for OnPrem environment
    /// </summary>
    public enum OnPremEnvironment
    {
        /// <summary>
        /// Describes physical machines
        /// </summary>
        Physical,

        /// <summary>
        /// Describes machines in vmware environment
        /// </summary>
        VMware,

        /// <summary>
        /// Describes machines in Azure Stack Hub environment.
        /// </summary>
        AzureStackHub
    }
}
