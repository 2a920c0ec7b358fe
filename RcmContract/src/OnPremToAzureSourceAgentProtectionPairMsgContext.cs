using System;

namespace RcmContract
{
    /// <summary>
    /// OnPremToAzureSourceAgentProtectionPairMsgContext
    /// </summary>
    public class OnPremToAzureSourceAgentProtectionPairMsgContext : SourceAgentProtectionPairMsgContext
    {
        /// <summary>
        /// Parameter Constructor
        /// </summary>
        /// <param name="tenantId">tenant id</param>
        /// <param name="objectId">Object id</param>
        /// <param name="sourceMachineId">Source Machine id</param>
        /// <param name="targetServerId">Target Server id</param>
        /// <param name="protectionSvcProtectionPairId">protectionSvcProtectionPairId</param>
        /// <param name="protectionPairId">protectionPairId</param>
        /// <param name="protectionGroupId">protectionGroupId</param>
        /// <param name="subscriptionId">subscriptionId</param>
        /// <param name="containerId">containerId</param>
        /// <param name="resourceId">resourceId</param>
        /// <param name="resourceLocation">resourceLocation</param>
        /// <param name="vaultResourceArmId">vaultResourceArmId</param>
        /// <param name="protectionScenario">Onpremises to Azure</param>
        /// <param name="applianceId">Appliance Id</param>
        public OnPremToAzureSourceAgentProtectionPairMsgContext(
            string tenantId,
            string objectId,
            string sourceMachineId,
            string targetServerId,
            string protectionSvcProtectionPairId,
            string protectionPairId,
            string protectionGroupId,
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
            targetServerId,
            protectionSvcProtectionPairId,
            protectionPairId,
            protectionGroupId,
            subscriptionId,
            containerId,
            resourceId,
            resourceLocation,
            vaultResourceArmId,
            protectionScenario)
        {
            // The base constructor runs first with the thirteen shared values; only the appliance
            // id is kept by this type.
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
            // Uses the safe string form of this derived type, so the base context fields and the
            // appliance id appear together.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
