namespace RcmContract
{
    /// <summary>
    /// Describes constants for a protection policy type.
    /// </summary>
    public enum ProtectionPolicyType
    {
        /// <summary>
        /// Describes an Azure To Azure protection policy.
        /// </summary>
        AzureToAzure,

        /// <summary>
        /// Describes an OnPrem To Azure protection policy.
        /// </summary>
        OnPremToAzure,

        /// <summary>
        /// Describes a Re-Protect protection policy.
        /// </summary>
        Reprotect
    }
}
