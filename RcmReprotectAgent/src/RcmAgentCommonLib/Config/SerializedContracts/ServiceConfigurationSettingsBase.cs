/*
 * Defines the serialized configuration of an agent service: an abstract settings base and the
 * proxy and service-principal records it nests. A DataContract serializer reads and writes only
 * members marked [DataMember], so a new setting needs that attribute to survive a save and load.
 * Derived settings classes supply the constructor values, and the remaining members are filled
 * later through their setters.
 */
namespace RcmAgentCommonLib.Config.SerializedContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The configuration file of an agent service.
    /// </summary>
    [DataContract]
    public abstract class ServiceConfigurationSettingsBase
    {
        /// <summary>
        /// Protected, so only derived settings classes can build one; each value is stored as
        /// given, with no null, empty or path checks, and no argument is required to be set.
        /// </summary>
        protected ServiceConfigurationSettingsBase(
            string machineIdentifier,
            string appInsightsInstrumentationKey,
            string localPreferencesFilePath,
            string agentSettingsFilePath,
            string logFolder,
            string replicationStateRootFolder,
            WebProxySettings webProxySettings,
            SpnIdentity spnIdentity,
            bool isConfigured,
            bool isRegistered)
        {
            this.MachineIdentifier = machineIdentifier;
            this.AppInsightsInstrumentationKey = appInsightsInstrumentationKey;
            this.LocalPreferencesFilePath = localPreferencesFilePath;
            this.AgentSettingsFilePath = agentSettingsFilePath;
            this.LogFolder = logFolder;
            this.ReplicationStateRootFolder = replicationStateRootFolder;
            this.WebProxySettings = webProxySettings;
            this.SpnIdentity = spnIdentity;
            this.IsConfigured = isConfigured;
            this.IsRegistered = isRegistered;
        }

        [DataMember] public string MachineIdentifier { get; set; }

        [DataMember] public string AppInsightsInstrumentationKey { get; set; }

        [DataMember] public string LocalPreferencesFilePath { get; set; }

        [DataMember] public string AgentSettingsFilePath { get; set; }

        [DataMember] public string LogFolder { get; set; }

        [DataMember] public string ReplicationStateRootFolder { get; set; }

        [DataMember] public WebProxySettings WebProxySettings { get; set; }

        /// <summary>
        /// Assigned by reference, so the settings and whatever passed the identity in share one
        /// SpnIdentity object; a change to its fields through either is seen by both.
        /// </summary>
        [DataMember] public SpnIdentity SpnIdentity { get; set; }

        [DataMember] public bool IsConfigured { get; set; }

        [DataMember] public bool IsRegistered { get; set; }

        /// <summary>
        /// The RCM endpoint and resource members from here down are not constructor parameters, so
        /// a freshly built instance holds null for these strings and false for the two flags below
        /// until something assigns them.
        /// </summary>
        [DataMember] public string RcmServiceUrl { get; set; }

        [DataMember] public string SubscriptionId { get; set; }

        [DataMember] public string ResourceId { get; set; }

        [DataMember] public string ContainerId { get; set; }

        [DataMember] public string ResourceLocation { get; set; }

        [DataMember] public bool IsPrivateEndpointEnabled { get; set; }

        [DataMember] public bool SupportEventHubMessaging { get; set; }
    }

    /// <summary>
    /// The web proxy that the agent's calls go through; no address means no proxy.
    /// </summary>
    [DataContract]
    public class WebProxySettings
    {
        [DataMember] public string ProxyAddress { get; set; }
    }

    /// <summary>
    /// The AAD application (service principal) that the agent signs in as.
    /// </summary>
    [DataContract]
    public class SpnIdentity
    {
        [DataMember] public string AadAuthority { get; set; }

        [DataMember] public string Audience { get; set; }

        [DataMember] public string ApplicationId { get; set; }

        /// <summary>
        /// Holds only the thumbprint text, not certificate data.
        /// </summary>
        [DataMember] public string CertificateThumbprint { get; set; }

        [DataMember] public string TenantId { get; set; }

        [DataMember] public string ObjectId { get; set; }
    }
}
