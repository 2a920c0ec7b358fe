using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace RcmContract
{
    /// <summary>
    /// OnPremToAzureSourceAgentSettings
    /// </summary>
    public class OnPremToAzureSourceAgentSettings
    {
        /// <summary>
        /// OnPremToAzureSourceAgentSettings
        /// </summary>
        public OnPremToAzureSourceAgentSettings()
        {
            // Starts empty so CopyAgentSettings can add to it directly.
            this.Tunables = new Dictionary<string, string>();
        }

        /// <summary>
        /// Tunables
        /// </summary>
        public Dictionary<string, string> Tunables { get; set; }

        /// <summary>
        /// Data path transport type
        /// </summary>
        public string DataPathTransportType { get; set; }

        /// <summary>
        /// Data path transport settings
        /// </summary>
        public string DataPathTransportSettings { get; set; }

        /// <summary>
        /// Control path transport type
        /// </summary>
        public string ControlPathTransportType { get; set; }

        /// <summary>
        /// Control path transport settings
        /// </summary>
        public string ControlPathTransportSettings { get; set; }

        /// <summary>
        /// Telemetry settings
        /// </summary>
        public ProtectedMachineTelemetrySettings TelemetrySettings { get; set; }

        /// <summary>
        /// Replication settings for this source machine
        /// </summary>
        public OnPremToAzureSourceAgentReplicationSettings ReplicationSettings { get; set; }

        /// <summary>
        /// Whether to upgrade or not? Can be used to disable on demand.
        /// Defaults to true.
        /// False is not visible from UI, but can be used when needed.
        /// </summary>
        public bool IsAgentUpgradeable { get; set; }

        /// <summary>
        /// Schedule of auto upgrade.
        /// Only for agents which support auto upgrade.
        /// </summary>
        public MobilityAgentAutoUpgradeSchedule AutoUpgradeSchedule { get; set; }

        /// <summary>
        /// TimeWindow in which automatic auto resync is triggered for the source
        /// </summary>
        public TimeWindow AutoResyncTimeWindow { get; set; }

        /// <summary>
        /// Source machine Bios Id
        /// </summary>
        public string BiosId { get; set; }

        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        /// <returns>Returns serialized string without any secrets</returns>
        public override string ToString()
        {
            // Only ReplicationSettings is scrubbed; the transport settings strings, tunables and
            // telemetry settings go to the log as they are.
            return RcmDataContractUtils.RcmSafeToString<OnPremToAzureSourceAgentSettings>(this, objectCopy =>
            {
                objectCopy.ReplicationSettings = RcmDataContractUtils<OnPremToAzureSourceAgentReplicationSettings>.ObjectWithSecretsRemoved(
                this.ReplicationSettings);
                return objectCopy;
            }
            );
        }

        /// <summary>
        /// Copy agent settings
        /// </summary>
        /// <param name="agentSettings"></param>
        public void CopyAgentSettings(OnPremToAzureSourceAgentSettings agentSettings)
        {
            // Throws if agentSettings or its Tunables is null. Adds to the existing tunables, so a
            // key already present here is overwritten, and keys absent from the source are kept.
            foreach (var key in agentSettings.Tunables.Keys)
            {
                this.Tunables[key] = agentSettings.Tunables[key];
            }

            // The transport fields are plain strings, so they are assigned directly; the object
            // members below are deep cloned so later edits to the source do not reach this
            // instance.
            this.DataPathTransportType = agentSettings.DataPathTransportType;
            this.DataPathTransportSettings = agentSettings.DataPathTransportSettings;
            this.ControlPathTransportType = agentSettings.ControlPathTransportType;
            this.ControlPathTransportSettings = agentSettings.ControlPathTransportSettings;

            this.TelemetrySettings = RcmDataContractUtils<ProtectedMachineTelemetrySettings>.RcmDeepClone(agentSettings.TelemetrySettings);
            this.ReplicationSettings = RcmDataContractUtils<OnPremToAzureSourceAgentReplicationSettings>.RcmDeepClone(agentSettings.ReplicationSettings);
            this.IsAgentUpgradeable = agentSettings.IsAgentUpgradeable;
            this.AutoUpgradeSchedule = RcmDataContractUtils<MobilityAgentAutoUpgradeSchedule>.RcmDeepClone(agentSettings.AutoUpgradeSchedule);
            this.AutoResyncTimeWindow = RcmDataContractUtils<TimeWindow>.RcmDeepClone(agentSettings.AutoResyncTimeWindow);
            this.BiosId = agentSettings.BiosId;
        }
    }
}
