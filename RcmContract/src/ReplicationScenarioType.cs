namespace RcmContract
{
    /// <summary>
    /// Describes constants for a replication scenario type.
    /// </summary>
    public enum ReplicationScenarioType
    {
        /// <summary>
        /// Describes a replication scenario from a CBT protected on-premise VMWare machine
        /// (i.e., "on-premise") to an Azure storage account.
        /// </summary>
        CbtVMwareToAzureBlobStorage,

        /// <summary>
        /// Describes a replication scenario from a CBT protected on-premise VMWare machine
        /// (i.e., "on-premise") to an Azure disk.
        /// </summary>
        CbtVMwareToAzureManagedDisk,

        /// <summary>
        /// Describes a replication scenario from a CBT protected on-premise VMWare machine
        /// (i.e., "on-premise") to an Azure Local disk.
        /// </summary>
        CbtVMwareToAzStackHCI,

        /// <summary>
        /// Describes a replication scenario from a CBT protected Hyper-V machine
        /// to an Azure Local disk.
        /// </summary>
        CbtHyperVToAzStackHCI,

        /// <summary>
        /// Describes a replication scenario from an Azure disk to an Azure disk.
        /// </summary>
        AzureToAzure,

        /// <summary>
        /// Describes a replication scenario from VMWare to Azure (V2A) disk pair.
        /// </summary>
        VMwareToAzure,

        /// <summary>
        /// Describes a replication scenario from Physical to Azure (P2A) disk pair.
        /// </summary>
        PhysicalToAzure,

        /// <summary>
        /// Describes a replication scenario from an Azure disk to an on-premise storage account.
        /// </summary>
        AzureToOnPrem
    }
}
