using System;

namespace RcmContract
{
    /// <summary>
    /// OnPremToAzureSourceAgentReplicationPairMsgContext
    /// </summary>
    public class OnPremToAzureSourceAgentReplicationPairMsgContext : SourceAgentReplicationPairMsgContext
    {
        /// <summary>
        /// Parameter Constructor
        /// </summary>
        /// <param name="tenantId">tenant id</param>
        /// <param name="objectId">Object id</param>
        /// <param name="sourceMachineId">Source Machine id</param>
        /// <param name="sourceDiskId">Source Disk id</param>
        /// <param name="targetServerId">Target Server id</param>
        /// <param name="targetDiskId">Target Disk id</param>
        /// <param name="protectionSvcProtectionPairId">protectionSvcProtectionPairId</param>
        /// <param name="protectionPairId">protectionPairId</param>
        /// <param name="protectionGroupId">protectionGroupId</param>
        /// <param name="replicationPairId">replicationPairId</param>
        /// <param name="subscriptionId">subscriptionId</param>
        /// <param name="containerId">containerId</param>
        /// <param name="resourceId">resourceId</param>
        /// <param name="resourceLocation">resourceLocation</param>
        /// <param name="vaultResourceArmId">vaultResourceArmId</param>
        /// <param name="protectionScenario">Onpremises to Azure</param>
        /// <param name="applianceId">Appliance Id</param>
        public OnPremToAzureSourceAgentReplicationPairMsgContext(
            string tenantId,
            string objectId,
            string sourceMachineId,
            string sourceDiskId,
            string targetServerId,
            string targetDiskId,
            string protectionSvcProtectionPairId,
            string protectionPairId,
            string protectionGroupId,
            string replicationPairId,
            string subscriptionId,
            string containerId,
            string resourceId,
            string resourceLocation,
            string vaultResourceArmId,
            string protectionScenario,
            string applianceId) : base(
                tenantId,
                objectId,
                sourceMachineId,
                sourceDiskId,
                targetServerId,
                targetDiskId,
                protectionSvcProtectionPairId,
                protectionPairId,
                protectionGroupId,
                replicationPairId,
                subscriptionId,
                containerId,
                resourceId,
                resourceLocation,
                vaultResourceArmId,
                protectionScenario)
        {
            // The base receives sixteen values in the same order as this constructor's parameters;
            // swapping two string arguments would compile and still mis-assign ids.
            this.ApplianceId = applianceId;
        }

        /// <summary>
        /// ApplianceId
        /// </summary>
        public string ApplianceId { get; set; }
        
        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            // Safe string form covering the base context and the appliance id.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
