/*
 * Settings contract for the push install service and its telemetry settings. PushInstallSettings
 * adds only a component telemetry member to AgentSettingsBase. Its CopyAgentSettings lets the base
 * copy the shared fields first and then takes the RcmDeepClone result of the source's telemetry
 * settings. Both ToString overrides pass RcmSafeToString a lambda that masks secret-bearing
 * members, and both Try methods throw NotSupportedException on every call.
 */
using System;

namespace RcmContract
{
    public class PushInstallSettings : AgentSettingsBase
    {
        public PushInstallSettings() { }

        public PushInstallTelemetrySettings ComponentTelemetrySettings { get; set; }

        /// <summary>
        /// Sealed, so no subclass can turn the lookup back on; callers cannot use the Try pattern
        /// to probe for support, because this throws instead of returning false.
        /// </summary>
        public sealed override bool TryGetMsgContextForAssociatedSourceMachine(string machineId, out string messageContext)
        {
            throw new NotSupportedException("GetMsgContextForAssociatedSourceMachine is not applicable for push install agent.");
        }

        public sealed override bool TryGetEventHubSasUriForAssociatedSourceMachine(string machineId, string messageType, out string eventHubSasUri)
        {
            throw new NotSupportedException("GetEventHubSasUriForAssociatedSourceMachine is not applicable push install agent");
        }

        public override string ToString()
        {
            // The instrumentation key becomes a literal placeholder, while RcmJobs, the telemetry
            // settings and the monitoring message settings are replaced by
            // ObjectWithSecretsRemoved results taken from this instance's own values.
            return RcmDataContractUtils.RcmSafeToString(this, objectCopy =>
            {
                objectCopy.ApplicationInsightsInstrumentationKey = "<Removed>";
                objectCopy.RcmJobs = RcmDataContractUtils<RcmJob>.ObjectWithSecretsRemoved(RcmJobs);
                objectCopy.ComponentTelemetrySettings = RcmDataContractUtils<PushInstallTelemetrySettings>.ObjectWithSecretsRemoved(ComponentTelemetrySettings);
                objectCopy.ComponentMonitoringMessageSettings = RcmDataContractUtils<MonitoringMsgSettings>.ObjectWithSecretsRemoved(ComponentMonitoringMessageSettings);
                return objectCopy;
            });
        }

        /// <summary>
        /// agentSettings must be a PushInstallSettings; otherwise the as cast gives null and
        /// reading ComponentTelemetrySettings throws NullReferenceException.
        /// </summary>
        public override void CopyAgentSettings(AgentSettingsBase agentSettings, string machineId)
        {
            base.CopyAgentSettings(agentSettings, machineId);
            var serviceSettings = (agentSettings as PushInstallSettings);
            ComponentTelemetrySettings = RcmDataContractUtils<PushInstallTelemetrySettings>.RcmDeepClone(serviceSettings.ComponentTelemetrySettings);
        }
    }

    #region Telemetry

    public class PushInstallTelemetrySettings : TelemetrySettingsBase
    {
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this, objectCopy =>
            {
                // Replaces only KustoEventHubUri, with the literal placeholder.
                objectCopy.KustoEventHubUri = "<Removed>";
                return objectCopy;
            });
        }
    }

    #endregion

}
