namespace RcmContract
{
    /// <summary>
    /// Indicate the scenario type used to configure and manage the replication protection between 2 end points.
    /// </summary>
    public enum ProtectionScenarioType
    {
        /// <summary>
        /// Indicate scenario type to configure protection for Azure to Azure VMs.
        /// </summary>
        AzureToAzure,

        /// <summary>
        /// Indicate scenario type to configure protection for on premise machines to Azure VMs.
        /// </summary>
        OnPremToAzure,

        /// <summary>
        /// Indicate scenario type to configure failback protection for Azure VMs to an on premise machine.
        /// </summary>
        AzureToOnPrem,

        /// <summary>
        /// Indicates scenario type to configure protection for VMWare VMs to Azure VMs.
        /// </summary>
        CbtVMwareToAzure,

        /// <summary>
        /// Indicate scenario type to configure protection for VMWare machines to Azure Local machines.
        /// </summary>
        CbtVMwareToAzStackHCI,

        /// <summary>
        /// Indicate scenario type to configure protection for Hyperv machine to Azure Local machine.
        /// </summary>
        CbtHyperVToAzStackHCI
    }
}
