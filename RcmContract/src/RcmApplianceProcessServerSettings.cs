/*
 * Settings contracts for a process server and the replication and telemetry settings nested in it.
 * ProcessServerSettings holds transport values, telemetry settings, replication settings keyed by
 * source machine id, and four lists of source machine ids. CopyAgentSettings fills an instance
 * from another one for a single machine, after the base class has copied the shared fields. Each
 * ToString override hands RcmDataContractUtils.RcmSafeToString a lambda that swaps secret-bearing
 * members for placeholder text or for ObjectWithSecretsRemoved results. The two Try methods
 * inherited from AgentSettingsBase always throw for this settings type.
 */
using System;
using System.Collections.Generic;

namespace RcmContract
{
    public class ProcessServerReplicationSettings : ReplicationSettingsBase
    {
        // Version number for the settings
        public const string Version = "1.0";

        public ProcessServerReplicationSettings() { }

        public override string ToString()
        {
            // The lambda assigns each of the four nested members the output of
            // ObjectWithSecretsRemoved called on this instance's own value, not on objectCopy's,
            // and then returns objectCopy to RcmSafeToString.
            return RcmDataContractUtils.RcmSafeToString(this, objectCopy =>
            {
                objectCopy.VmMonitoringMsgSettings = RcmDataContractUtils<MonitoringMsgSettings>.ObjectWithSecretsRemoved(VmMonitoringMsgSettings);
                objectCopy.RcmReplicationPairActions = RcmDataContractUtils<RcmReplicationPairAction>.ObjectWithSecretsRemoved(RcmReplicationPairActions);
                objectCopy.RcmProtectionPairActions = RcmDataContractUtils<RcmProtectionPairAction>.ObjectWithSecretsRemoved(RcmProtectionPairActions);
                objectCopy.RcmJobs = RcmDataContractUtils<RcmJob>.ObjectWithSecretsRemoved(RcmJobs);
                return objectCopy;
            });
        }
    }

    public class ProcessServerSettings : AgentSettingsBase
    {
        public ProcessServerSettings()
        {
            // The dictionary and the four id lists start empty, which CopyAgentSettings relies on
            // when it calls Add on them.
            ReplicationSettings = new Dictionary<string, ProcessServerReplicationSettings>();

            SourceMachineIds = new List<string>();
            ProtectionDisabledSourceMachineIds = new List<string>();
            DisassociatedSourceMachineIds = new List<string>();
            ReprotectSourceMachineIds = new List<string>();
        }

        public string ControlPathTransportType { get; set; }

        public string ControlPathTransportSettings { get; set; }

        public ProcessServerTelemetrySettings TelemetrySettings { get; set; }

        public Dictionary<string, ProcessServerReplicationSettings> ReplicationSettings { get; set; }

        public List<string> SourceMachineIds { get; set; }

        public List<string> ProtectionDisabledSourceMachineIds { get; set; }
        
        public List<string> DisassociatedSourceMachineIds { get; set; }

        public List<string> ReprotectSourceMachineIds { get; set; }

        /// <summary>
        /// Sealed and unconditional: the method throws NotSupportedException before the out
        /// parameter is ever assigned, and no subclass can override it to return a value instead.
        /// </summary>
        public sealed override bool TryGetMsgContextForAssociatedSourceMachine(string machineId, out string messageContext)
        {
            throw new NotSupportedException("GetMsgContextForAssociatedSourceMachine is not applicable for process server.");
        }

        public sealed override bool TryGetEventHubSasUriForAssociatedSourceMachine(string machineId, string messageType, out string eventHubSasUri)
        {
            throw new NotSupportedException("GetEventHubSasUriForAssociatedSourceMachine is not applicable for process server");
        }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this, objectCopy =>
            {
                // Overwritten with the literal placeholder, while the nested objects below go
                // through ObjectWithSecretsRemoved instead.
                objectCopy.ApplicationInsightsInstrumentationKey = "<Removed>";
                objectCopy.ReplicationSettings = RcmDataContractUtils<ProcessServerReplicationSettings>.ObjectWithSecretsRemoved(ReplicationSettings);
                objectCopy.TelemetrySettings = RcmDataContractUtils<ProcessServerTelemetrySettings>.ObjectWithSecretsRemoved(TelemetrySettings);
                objectCopy.RcmJobs = RcmDataContractUtils<RcmJob>.ObjectWithSecretsRemoved(RcmJobs);
                objectCopy.ComponentMonitoringMessageSettings = RcmDataContractUtils<MonitoringMsgSettings>.ObjectWithSecretsRemoved(ComponentMonitoringMessageSettings);
                return objectCopy;
            });
        }

        /// <summary>
        /// agentSettings must be a ProcessServerSettings; for any other type the as cast yields
        /// null and reading its ReplicationSettings throws NullReferenceException. Base fields are
        /// copied first, then this type's own members.
        /// </summary>
        public override void CopyAgentSettings(AgentSettingsBase agentSettings, string machineId)
        {
            base.CopyAgentSettings(agentSettings, machineId);
            var serverSettings = (agentSettings as ProcessServerSettings);
            // Only the entry for machineId is taken, and if the source has none this dictionary is
            // left unchanged. Add throws ArgumentException when this instance already holds that
            // key, for example when the method runs twice on the same target.
            if (serverSettings.ReplicationSettings.ContainsKey(machineId))
            {
                ReplicationSettings.Add(machineId, RcmDataContractUtils<ProcessServerReplicationSettings>.RcmDeepClone(serverSettings.ReplicationSettings[machineId]));
            }

            // The strings are assigned directly, but TelemetrySettings receives the RcmDeepClone
            // result rather than the source's reference.
            ControlPathTransportType = serverSettings.ControlPathTransportType;
            ControlPathTransportSettings = serverSettings.ControlPathTransportSettings;
            TelemetrySettings = RcmDataContractUtils<ProcessServerTelemetrySettings>.RcmDeepClone(serverSettings.TelemetrySettings);

            // The four id lists are appended to, not replaced: a target already holding [A],
            // copied from a source holding [A, B], ends with [A, A, B]. A null list on the source
            // makes its foreach throw.
            foreach (var serverMachineId in serverSettings.SourceMachineIds)
            {
                SourceMachineIds.Add(serverMachineId);
            }

            foreach (var serverMachineId in serverSettings.ProtectionDisabledSourceMachineIds)
            {
                ProtectionDisabledSourceMachineIds.Add(serverMachineId);
            }
            
            foreach (var serverMachineId in serverSettings.DisassociatedSourceMachineIds)
            {
                DisassociatedSourceMachineIds.Add(serverMachineId);
            }

            foreach (var serverMachineId in serverSettings.ReprotectSourceMachineIds)
            {
                ReprotectSourceMachineIds.Add(serverMachineId);
            }
        }
    }

    public class ProcessServerTelemetrySettings : TelemetrySettingsBase
    {
        public Dictionary<string, ProtectedMachineTelemetrySettings> TelemetrySettings { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this, objectCopy =>
            {
                // Only KustoEventHubUri is replaced, with the literal placeholder, before
                // RcmSafeToString renders the object.
                objectCopy.KustoEventHubUri = "<Removed>";
                return objectCopy;
            });
        }
    }
}
