/*
 * Service configuration settings whose defaults come from the ServiceProperties singleton and
 * whose string form hides the instrumentation key.
 */
using RcmReprotectAgent.Service;

using RcmContract;

using RcmAgentCommonLib.Config.SerializedContracts;

using RcmAgentCommonLib.Config.CmdLineInputs;

using RcmAgentCommonLib.LoggerInterface;

using RcmReprotectAgent.LoggerInterface;



namespace RcmReprotectAgent.Config.SerializedContracts
{
    public class ServiceConfigurationSettings : ServiceConfigurationSettingsBase
    {
        /// <summary>
        /// The base receives the default machine identifier and instrumentation key, the
        /// preferences and settings file paths, the log and replication-state folders, new proxy
        /// and SPN objects, and two false flags.
        /// </summary>
        public ServiceConfigurationSettings() : 
                base(ServiceProperties.Instance.DefaultMachineIdentifier, 
                    ServiceProperties.Instance.DefaultInstrumentationKey, 
                    ServiceProperties.Instance.LocalPreferencesFilePath,
                    ServiceProperties.Instance.AgentSettingsFilePath,
                    ServiceProperties.Instance.DefaultLogFolder,
                    ServiceProperties.Instance.DefaultReplicationStateRootFolder,
                    new WebProxySettings(),
                    new SpnIdentity(),
                    false,
                    false)
        {
        }

        public bool IsAzureStackHub { get; set; }

        public override string ToString()
        {
            // The callback sets AppInsightsInstrumentationKey to a placeholder on the object it is
            // given before that object is rendered, so the key stays out of the returned string.
            return this.RcmSafeToString(objectCopy => 
            {
                objectCopy.AppInsightsInstrumentationKey = "<Removed>";
                return objectCopy;
            });
        }
    }
}
