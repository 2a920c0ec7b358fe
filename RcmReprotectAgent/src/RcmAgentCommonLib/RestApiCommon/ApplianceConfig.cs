namespace RcmAgentCommonLib.RestApiCommon
{
    using System.Runtime.Serialization;
    using RcmAgentCommonLib.Config.SerializedContracts;

    /// <summary>
    /// The appliance configuration that configure reads (JSON).
    /// </summary>
    [DataContract]
    public class ApplianceConfig
    {
        [DataMember] public string ApplianceId { get; set; }

        [DataMember] public string SubscriptionId { get; set; }

        [DataMember] public string ResourceId { get; set; }

        [DataMember] public string ContainerId { get; set; }

        [DataMember] public string ResourceLocation { get; set; }

        [DataMember] public SourceSiteDetails SourceSiteDetails { get; set; }

        [DataMember] public SpnIdentity FailbackAgentAuthenticationSpn { get; set; }
    }

    [DataContract]
    public class SourceSiteDetails
    {
        /// <summary>
        /// Set for an Azure Stack Hub site only.
        /// </summary>
        [DataMember] public string ArmEndpoint { get; set; }
    }
}
