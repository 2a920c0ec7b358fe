using System;
using System.Collections.Generic;
using System.Linq;

namespace RcmContract
{
    /// <summary>
    /// Settings shared by every agent kind; derived types add per-machine lookups and redaction.
    /// </summary>
    public abstract class AgentSettingsBase
    {
        public AgentSettingsBase()
        {
            // Both collections start empty so CopyAgentSettings can add to them directly.
            this.Tunables = new Dictionary<string, string>();
            this.RcmJobs = new List<RcmJob>();
        }

        /// <summary>
        /// Tunables in key-value pair format.
        /// </summary>
        public Dictionary<string, string> Tunables
        {
            get;
            set;
        }

        /// <summary>
        /// Message context that needs to be stamped on the tracing activities from the CX side.
        /// Example: RcmSourceCertificateExpired alert raised from source machine's CX agent.
        /// </summary>
        public string ComponentMsgContext
        {
            get;
            set;
        }

        /// <summary>
        /// An unique id associated with each Settings Sync API and echoed as a part of Settings Sync response.
        /// Applicable for V2 APIs only.
        /// </summary>
        public string SettingsSyncTrackingId
        {
            get;
            set;
        }

        /// <summary>
        /// Instrumentation key for application insights
        /// </summary>
        public string ApplicationInsightsInstrumentationKey
        {
            get;
            set;
        }

        /// <summary>
        /// RCM Jobs are appliance jobs initiated from CX Portal .
        /// </summary>
        public List<RcmJob> RcmJobs
        {
            get;
            set;
        }

        /// <summary>
        /// Contains CX agent's alert monitoring messages settings.
        /// </summary>
        public MonitoringMsgSettings ComponentMonitoringMessageSettings
        {
            get;
            set;
        }

        /// <summary>
        /// RCM stamp name.
        /// </summary>
        public string RcmStampName
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates whether private endpoint is enabled or not.
        /// </summary>
        public bool IsPrivateEndpointEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the appropraite event hub sas uri for given message type.
        /// </summary>
        /// <param name="messageType">Message type.</param>
        /// <returns>Event hub Uri</returns>
        public string GetEventHubSasUriForComponent(string messageType)
        {
            // Message type names are matched exactly and with case; any other value throws.
            switch (messageType)
            {
                case "ApplianceHealthEvent":
                    // Throws NullReferenceException when ComponentMonitoringMessageSettings has
                    // not been set.
                    return this.ComponentMonitoringMessageSettings.CriticalEventHubUri;

                case "ApplianceComponentHealth":
                    return this.ComponentMonitoringMessageSettings.InformationEventHubUri;

                default:
                    // Unknown message types fail loudly rather than returning a null URI.
                    throw new NotImplementedException("Forgot to add handler for '" + messageType + "'.");
            }
        }

        /// <summary>
        /// Tries to get the appliance component's msg context.
        /// </summary>
        /// <param name="machineId">Machine Id</param>
        /// <param name="messageContext">Appliance component's msg context.</param>
        /// <returns>True on success or false.</returns>
        public abstract bool TryGetMsgContextForAssociatedSourceMachine(string machineId, out string messageContext);

        /// <summary>
        /// Tries to return the checkpointing rabbit mq event hub uri.
        /// </summary>
        /// <param name="machineId">Machine Id</param>
        /// <param name="messageType">Message type.</param>
        /// <param name="eventHubSasUri">EvenH hub Uri</param>
        /// <returns>True on success or false.</returns>
        public abstract bool TryGetEventHubSasUriForAssociatedSourceMachine(string machineId, string messageType, out string eventHubSasUri);

        public abstract override string ToString();

        /// <summary>
        /// Helper method for copying the agent settings from one object to other.
        /// </summary>
        /// <param name="agentSettings">Agent settings that needs to be cloned.</param>
        /// <param name="machineId">Protected machine for which agent settings is being retrieved.</param>
        public virtual void CopyAgentSettings(AgentSettingsBase agentSettings, string machineId)
        {
            // Adds to this object's own tunables; a key already held here is overwritten.
            foreach (string tunableKey in agentSettings.Tunables.Keys)
            {
                this.Tunables[tunableKey] = agentSettings.Tunables[tunableKey];
            }

            foreach (var job in agentSettings.RcmJobs)
            {
                // Jobs are deep-cloned so later edits to the source do not reach this copy.
                this.RcmJobs.Add(RcmDataContractUtils<RcmJob>.RcmDeepClone(job));
            }

            this.IsPrivateEndpointEnabled = agentSettings.IsPrivateEndpointEnabled;
            this.ComponentMsgContext = agentSettings.ComponentMsgContext;
            this.SettingsSyncTrackingId = agentSettings.SettingsSyncTrackingId;
            this.ApplicationInsightsInstrumentationKey = agentSettings.ApplicationInsightsInstrumentationKey;
            // Deep-cloned like the jobs, so the two objects do not share one settings instance.
            this.ComponentMonitoringMessageSettings = RcmDataContractUtils<MonitoringMsgSettings>.RcmDeepClone(agentSettings.ComponentMonitoringMessageSettings);
            this.RcmStampName = agentSettings.RcmStampName;
        }
    }
}
