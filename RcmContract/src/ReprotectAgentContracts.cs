using System;
using System.Collections.Generic;

namespace RcmContract
{
    /// <summary>
    /// Settings of the azure to on-prem reprotect agent, with replication settings per source
    /// machine.
    /// </summary>
    public class ReprotectAgentSettings : AgentSettingsBase
    {
        /// <summary>
        /// A new instance starts with empty collections rather than null, so readers can enumerate
        /// them without null checks.
        /// </summary>
        public ReprotectAgentSettings()
        {
            this.ReplicationSettings = new Dictionary<string, ReprotectAgentReplicationPairSettings>();
            this.SourceMachineIds = new List<string>();
            this.ProtectionDisabledSourceMachineIds = new List<string>();
            this.DisassociatedSourceMachineIds = new List<string>();
        }

        public string ControlPathTransportType { get; set; }
        public string ControlPathTransportSettings { get; set; }
        public ReprotectAgentTelemetrySettings ComponentTelemetrySettings { get; set; }
        public bool SupportEventHubMessaging { get; set; }

        /// <summary>
        /// Replication settings keyed by source machine id; a partial fetch holds only some of
        /// the machines in SourceMachineIds.
        /// </summary>
        public Dictionary<string, ReprotectAgentReplicationPairSettings> ReplicationSettings { get; set; }
        public List<string> SourceMachineIds { get; set; }
        public List<string> ProtectionDisabledSourceMachineIds { get; set; }
        public List<string> DisassociatedSourceMachineIds { get; set; }

        /// <summary>
        /// Throws if ReplicationSettings is null, and the dictionary throws on a null machineId.
        /// For an unknown machine the context is null and the result is false.
        /// </summary>
        public sealed override bool TryGetMsgContextForAssociatedSourceMachine(string machineId, out string messageContext)
        {
            ReprotectAgentReplicationPairSettings settings;
            bool found = this.ReplicationSettings.TryGetValue(machineId, out settings);
            messageContext = found ? settings.ProtectionPairContext : null;
            return found;
        }

        /// <summary>
        /// The machine's information event hub, which its VM health messages go to.
        /// </summary>
        public sealed override bool TryGetEventHubSasUriForAssociatedSourceMachine(string machineId, string messageType, out string eventHubSasUri)
        {
            ReprotectAgentReplicationPairSettings settings;
            // The found flag is not needed: a missing machine leaves settings null, and the
            // null-conditional chain then yields a null URI.
            this.ReplicationSettings.TryGetValue(machineId, out settings);
            eventHubSasUri = settings?.VmMonitoringMsgSettings?.InformationEventHubUri;
            // Returns true only when a URI is present. A missing machine, missing monitoring
            // settings or a missing URI all give false.
            return eventHubSasUri != null;
        }

        public override string ToString()
        {
            // Any new property that holds a key or a SAS URI must be blanked or scrubbed here to
            // keep it out of the string form. Nested values are scrubbed from this object's own
            // values.
            return RcmDataContractUtils.RcmSafeToString(this, objectCopy =>
            {
                objectCopy.ApplicationInsightsInstrumentationKey = "<Removed>";
                objectCopy.ReplicationSettings = RcmDataContractUtils<ReprotectAgentReplicationPairSettings>.ObjectWithSecretsRemoved(this.ReplicationSettings);
                objectCopy.ComponentTelemetrySettings = RcmDataContractUtils<ReprotectAgentTelemetrySettings>.ObjectWithSecretsRemoved(this.ComponentTelemetrySettings);
                objectCopy.RcmJobs = RcmDataContractUtils<RcmJob>.ObjectWithSecretsRemoved(this.RcmJobs);
                objectCopy.ComponentMonitoringMessageSettings = RcmDataContractUtils<MonitoringMsgSettings>.ObjectWithSecretsRemoved(this.ComponentMonitoringMessageSettings);
                return objectCopy;
            });
        }
    }

    public class ReprotectAgentReplicationPairSettings : ReplicationSettingsBase
    {
        public string DataPathTransportType { get; set; }
        public string DataPathTransportSettings { get; set; }

        public override string ToString()
        {
            // Each nested part goes through its own scrubber, so the secrets in actions and
            // monitoring settings stay out of the string form.
            return RcmDataContractUtils.RcmSafeToString(this, objectCopy =>
            {
                objectCopy.VmMonitoringMsgSettings = RcmDataContractUtils<MonitoringMsgSettings>.ObjectWithSecretsRemoved(this.VmMonitoringMsgSettings);
                objectCopy.RcmReplicationPairActions = RcmDataContractUtils<RcmReplicationPairAction>.ObjectWithSecretsRemoved(this.RcmReplicationPairActions);
                objectCopy.RcmProtectionPairActions = RcmDataContractUtils<RcmProtectionPairAction>.ObjectWithSecretsRemoved(this.RcmProtectionPairActions);
                objectCopy.RcmJobs = RcmDataContractUtils<RcmJob>.ObjectWithSecretsRemoved(this.RcmJobs);
                return objectCopy;
            });
        }
    }

    public class ReprotectAgentTelemetrySettings : TelemetrySettingsBase
    {
        /// <summary>
        /// Telemetry settings keyed by source machine id.
        /// </summary>
        public Dictionary<string, ProtectedMachineTelemetrySettings> TelemetrySettings { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this, objectCopy =>
            {
                // Both telemetry URIs are SAS URIs, which is why they are blanked.
                objectCopy.KustoEventHubUri = "<Removed>";
                objectCopy.DiagnosticsBlobContainerUri = "<Removed>";
                return objectCopy;
            });
        }
    }

    /// <summary>
    /// Input payload of a ReprotectDrainLogs replication pair action.
    /// </summary>
    public class ReprotectAgentDrainLogSettings
    {
        public string ReplicationPairId { get; set; }
        public string ReplicationSessionId { get; set; }
        public string TargetDiskId { get; set; }
        public string SourceMachineName { get; set; }
        public string SourceMachineOsType { get; set; }
        public long SourceDiskCapacity { get; set; }

        /// <summary>
        /// Log container the source agent uploads differentials to.
        /// </summary>
        public AzureBlobStorageBasedTransportSettings TransportSettings { get; set; }

        public bool IsResyncRequired { get; set; }

        /// <summary>
        /// Start and end of the sync session, as file times, with their sequence ids.
        /// </summary>
        public long SyncSessionStartTime { get; set; }
        public long SyncSessionStartSequenceId { get; set; }
        public long SyncSessionEndTime { get; set; }
        public long SyncSessionEndSequenceId { get; set; }

        /// <summary>
        /// Set for a final replication cycle: apply stops at the given bookmark.
        /// </summary>
        public bool RestrictedUntilSpecifiedBookmark { get; set; }
        public string FinalReplicationBookmarkId { get; set; }
        public string FinalReplicationBookmarkType { get; set; }
        /// <summary>
        /// Null when no final replication bookmark is given.
        /// </summary>
        public DateTime? FinalReplicationBookmarkIssueTimeUtc { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this, objectCopy =>
            {
                objectCopy.TransportSettings = RcmDataContractUtils<AzureBlobStorageBasedTransportSettings>.ObjectWithSecretsRemoved(this.TransportSettings);
                return objectCopy;
            });
        }
    }

    public class RegisterReprotectAgentInput : RegisterAgentInputBase
    {
    }

    public class ModifyReprotectAgentInput : ModifyAgentInputBase
    {
    }

    public class GetReprotectAgentSettingsInput : GetSettingsInputBase
    {
        public GetReprotectAgentSettingsInput()
        {
            // Starts empty, so a first call tells the service the agent holds settings for no
            // machine.
            this.SourceMachineIds = new List<string>();
        }

        /// <summary>
        /// Machines whose settings the agent already holds.
        /// </summary>
        public List<string> SourceMachineIds { get; set; }
    }

    public class AzureToOnPremSetResyncRequiredInput
    {
        /// <summary>
        /// Serialized replication pair message context of the pair.
        /// </summary>
        public string ReplicationContext { get; set; }
        public string ReplicationPairId { get; set; }
        public string ReplicationSessionId { get; set; }
        public string ErrorCode { get; set; }
        public bool IsUserActionRequired { get; set; }
        /// <summary>
        /// Not nullable, so a value left unset is sent as DateTime.MinValue.
        /// </summary>
        public DateTime DetectionTimeUtc { get; set; }
        public Dictionary<string, string> MessageParams { get; set; }

        public SourceAgentReplicationPairMsgContext DeSerializeReplicationContext()
        {
            // Parses the string on every call and returns a new object each time. Changes to the
            // result do not write back to ReplicationContext.
            return this.ReplicationContext.JsonDeserialize<SourceAgentReplicationPairMsgContext>(true);
        }
    }

    public class ReprotectAgentVmHealthMsg
    {
        public List<ReprotectAgentDiskHealthMsg> DiskHealthDetails { get; set; }
    }

    public class ReprotectAgentDiskHealthMsg
    {
        public string ReplicationPairContext { get; set; }
        public ReprotectAgentAppliedBookmarkDetails LatestAppliedBookmarkDetails { get; set; }
        public AzureToOnPremFinalReplicationApplyDetails FinalReplicationDetails { get; set; }
        public List<HealthIssue> HealthIssues { get; set; }
    }

    public class ReprotectAgentAppliedBookmarkDetails
    {
        public string LatestCrashConsistentBookmarkId { get; set; }
        public DateTime? LatestCrashConsistentBookmarkTimeUtc { get; set; }
        public string LatestAppConsistentBookmarkId { get; set; }
        public DateTime? LatestAppConsistentBookmarkTimeUtc { get; set; }
    }

    /// <summary>
    /// Settings file handed to the data protection process for one sync action.
    /// </summary>
    public class DataProtectionSyncRcmInput
    {
        public RcmReplicationPairAction ReplicationPairAction { get; set; }
        public string ProtectionPairContext { get; set; }
        public string ReplicationPairMessageContext { get; set; }
        public string DataPathTransportType { get; set; }
        public string DataPathTransportSettings { get; set; }
        public string ControlPathTransportType { get; set; }
        public string ControlPathTransportSettings { get; set; }
        public ProtectedMachineTelemetrySettings TelemetrySettings { get; set; }
        public Dictionary<string, string> Tunables { get; set; }

        /// <summary>
        /// Named by DataProtectionSyncRcmProperties.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }
    }
}
