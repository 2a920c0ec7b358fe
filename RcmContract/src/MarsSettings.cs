using System;

namespace RcmContract
{
    /// <summary>
    /// Agent settings for MARS; the per source machine lookups do not apply and throw.
    /// </summary>
    public class MarsSettings : AgentSettingsBase
    {
        public MarsSettings()
        {
        }

        /// <summary>
        /// Gets or sets the telemetry settings as a part of agent settings.
        /// </summary>
        public MarsTelemetrySettings ComponentTelemetrySettings
        {
            get;
            set;
        }

        /// <summary>
        /// Tries to get the appliance component's msg context.
        /// </summary>
        /// <param name="machineId">Machine Id</param>
        /// <param name="messageContext">Appliance component's msg context.</param>
        /// <returns>True on success or false.</returns>
        public sealed override bool TryGetMsgContextForAssociatedSourceMachine(string machineId, out string messageContext)
        {
            // Throws instead of returning false, so callers cannot treat this as a normal miss.
            throw new NotSupportedException("GetMsgContextForAssociatedSourceMachine is not applicable for MARS agent.");
        }

        /// <summary>
        /// Tries to return the checkpointing rabbit mq event hub uri.
        /// </summary>
        /// <param name="machineId">Machine Id</param>
        /// <param name="messageType">Message type.</param>
        /// <param name="eventHubSasUri">EvenH hub Uri</param>
        /// <returns>True on success or false.</returns>
        public sealed override bool TryGetEventHubSasUriForAssociatedSourceMachine(string machineId, string messageType, out string eventHubSasUri)
        {
            // Throws like the lookup above, as MARS settings hold no per-machine event hub URIs.
            throw new NotSupportedException("GetEventHubSasUriForAssociatedSourceMachine is not applicable for MARS agent.");
        }

        /// <summary>
        /// Overriding the ToString method to remove any secrets present in the object.
        /// </summary>
        /// <returns>String representation of the object.</returns>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(
                this,
                objectCopy =>
                {
                    // Removing following secrets from the string.
                    objectCopy.ApplicationInsightsInstrumentationKey = "<Removed>";
                    // Nested objects are replaced by redacted copies, since a single field
                    // overwrite cannot hide secrets inside them.
                    objectCopy.RcmJobs = RcmDataContractUtils<RcmJob>.ObjectWithSecretsRemoved(this.RcmJobs);
                    objectCopy.ComponentTelemetrySettings = RcmDataContractUtils<MarsTelemetrySettings>.ObjectWithSecretsRemoved(this.ComponentTelemetrySettings);
                    objectCopy.ComponentMonitoringMessageSettings = RcmDataContractUtils<MonitoringMsgSettings>.ObjectWithSecretsRemoved(this.ComponentMonitoringMessageSettings);

                    return objectCopy;
                });
        }

        /// <summary>
        /// Helper method for copying the agent settings from one object to other.
        /// </summary>
        /// <param name="agentSettings">Agent settings that needs to be cloned.</param>
        /// <param name="machineId">Protected machine for which agent settings is being retrieved.</param>
        public override void CopyAgentSettings(AgentSettingsBase agentSettings, string machineId)
        {
            // The base copy runs first and fills the shared fields before the MARS field is added.
            base.CopyAgentSettings(agentSettings, machineId);
            // If the source is not MarsSettings the cast gives null and the next line throws
            // NullReferenceException.
            var settings = agentSettings as MarsSettings;
            this.ComponentTelemetrySettings = RcmDataContractUtils<MarsTelemetrySettings>.RcmDeepClone(settings.ComponentTelemetrySettings);
        }
    }
}
