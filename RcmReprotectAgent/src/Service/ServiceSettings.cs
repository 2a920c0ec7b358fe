using ClientLibHelpers;
using Newtonsoft.Json;
using RcmAgentCommonLib.Service;
using RcmClientLib;
using RcmContract;
using RcmReprotectAgent.Config;
using RcmReprotectAgent.LoggerInterface;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CallInfo = global::LoggerInterface.CallInfo;

namespace RcmReprotectAgent.Service
{
    /// <summary>
    /// The service settings implementation for the reprotect agent.
    /// </summary>
    public sealed class ServiceSettings : ServiceSettingsBase<ReprotectAgentSettings>
    {
        /// <summary>
        /// Singleton instance of <see cref="ServiceSettings"/>.
        /// </summary>
        public static readonly ServiceSettings Instance = new ServiceSettings();

        /// <summary>
        /// Private constructor to prevent other instances of the <see cref="ServiceSettings"/>.
        /// </summary>
        private ServiceSettings()
            : base(ServiceProperties.Instance, Logger.Instance)
        {
        }

        /// <summary>
        /// Fetches a partial settings list that is to be applied immediately.
        /// </summary>
        /// <returns>
        /// A <see cref="ReprotectAgentSettings"/> instance with data to be applied immediately.
        /// </returns>
        /// <remarks>
        /// On first time invocation, returns all settings.
        /// On subsequent invocations, returns settings based on value of SettingsSyncId passed in.
        /// </remarks>
        public sealed override ReprotectAgentSettings FetchPartialSettingsFromRcm()
        {
            ReprotectAgentSettings reprotectAgentSettings;

            var originalLogContext = Logger.Instance.GetLogContext();

            try
            {
                // Create a new Operation ID (ClientRequestId) and add it to the current log context.
                var clientRequestId = originalLogContext.ClientRequestId;
                // The new request id extends the caller's id with "/" and a new GUID, so this
                // call's log lines can be told apart yet traced to the caller; the original
                // context comes back in the finally block.
                clientRequestId = clientRequestId + '/' + Guid.NewGuid();
                Logger.Instance.MergeLogContext(new LogContext { ClientRequestId = clientRequestId });

                // Load the initial configuration
                var config = Configurator.Instance.GetConfig();
                var rcmCreds = Configurator.Instance.GetRcmCreds();

                this.LoggerInstance.LogInfo(
                    CallInfo.Site(),
                    "Fetching replication settings from RCM.");

                string settingsSyncTrackingId = GetSettingsSyncTrackingId();
                // A blank or whitespace tracking id is sent as null so the service returns all
                // settings, not an update against an unusable id.
                string trackingIdToSend = string.IsNullOrWhiteSpace(
                    settingsSyncTrackingId) ? null : settingsSyncTrackingId;

                // Having an empty settings sync tracking id causes RCM to send back
                // all settings.
                reprotectAgentSettings = RcmAgentApiClient.GetReprotectAgentSettings(
                    rcmCreds,
                    new GetReprotectAgentSettingsInput
                    {
                        SettingsSyncTrackingId = trackingIdToSend,
                        SourceMachineIds = this.EnumerateMachineIDsForWhichReplicationSettingsArePresent(),
                    },
                    new ClientOperationContext
                    {
                        ActivityId = this.LoggerInstance.GetCurrentActivityId().ToString(),
                        ClientRequestId = clientRequestId,
                        UserHeaders = new Dictionary<string, string>
                        {
                            { "x-ms-agent-machine-id", config.MachineIdentifier },
                            { "x-ms-agent-component-id", this.SvcProperties.ComponentName },
                        },
                    });

                this.LoggerInstance.LogInfo(
                    CallInfo.Site(),
                    "Fetched replication settings from RCM successfully");
            }
            catch (Exception exception)
            {
                Logger.Instance.LogException(CallInfo.Site(), exception, "RCM API invocation to fetch settings failed.");
                // This rethrows the caught object after logging so the caller sees the failure;
                // the log context is still restored by the finally block.
                throw exception;
            }
            finally
            {
                // Restore the original log context.
                Logger.Instance.SetLogContext(originalLogContext);
            }

            return reprotectAgentSettings;
        }

        /// <summary>
        /// Fetches a partial settings list that contains only the settings for all the
        /// current machines from RCM.
        /// </summary>
        /// <returns>
        /// A <see cref="ReprotectAgentSettings"/> instance with data to be applied immediately for
        /// all the machines.
        /// </returns>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Need to catch all exceptions and log before re-throwing.")]
        public ReprotectAgentSettings FetchReprotectAgentSettingsFromRcmForAllMachines()
        {
            // Starts empty, so the first merge yields just the first response and the first
            // request carries a null tracking id and an empty machine list.
            ReprotectAgentSettings allMachineSettings = new ReprotectAgentSettings();
            var originalLogContext = Logger.Instance.GetLogContext();

            try
            {
                // Create a new Operation ID (ClientRequestId) and add it to the current log context.
                var clientRequestId = originalLogContext.ClientRequestId;
                // Same scheme as the partial fetch: caller id, "/", then a new GUID, for every
                // request in the loop below.
                clientRequestId = clientRequestId + '/' + Guid.NewGuid();
                Logger.Instance.MergeLogContext(new LogContext { ClientRequestId = clientRequestId });

                // Load the initial configuration
                var config = Configurator.Instance.GetConfig();
                var rcmCreds = Configurator.Instance.GetRcmCreds();

                // A null tracking id on the first request asks the service for all settings.
                string settingsSyncTrackingId = null;
                List<string> sourceMachineIds = new List<string>();
                this.LoggerInstance.LogInfo(
                    CallInfo.Site(),
                    "Fetching reprotect agent settings from RCM.");

                bool isDone = false;

                // Fetching settings until we have settings for all the machines that have been sent
                // from RCM
                while (!isDone)
                {
                    ReprotectAgentSettings reprotectAgentSettings = RcmAgentApiClient.GetReprotectAgentSettings(
                                        rcmCreds,
                                        new GetReprotectAgentSettingsInput
                                        {
                                            SettingsSyncTrackingId = settingsSyncTrackingId,
                                            SourceMachineIds = sourceMachineIds,
                                        },
                                        new ClientOperationContext
                                        {
                                            ActivityId = this.LoggerInstance.GetCurrentActivityId().ToString(),
                                            ClientRequestId = clientRequestId,
                                            UserHeaders = new Dictionary<string, string>
                                            {
                                                { "x-ms-agent-machine-id", config.MachineIdentifier },
                                                { "x-ms-agent-component-id", this.SvcProperties.ComponentName },
                                            },
                                        });

                    // Merge the new settings with the existing settings
                    allMachineSettings = this.MergeExistingSettings(allMachineSettings, reprotectAgentSettings);

                    // Ids the service listed for this page that still have no entry in the merged
                    // dictionary; the loop ends only when this is empty. Example: service lists A,
                    // B, C; after the first page the merged keys are A and B, so C is pending and
                    // another request is sent.
                    var sourceMachineIdsNotProcessedTillNow =
                        reprotectAgentSettings.SourceMachineIds.Except(allMachineSettings.ReplicationSettings.Keys);

                    // If the service never returns settings for a listed machine, this stays false
                    // and the loop keeps asking; there is no attempt limit here.
                    isDone = !(sourceMachineIdsNotProcessedTillNow.Any());

                    if (!isDone)
                    {
                        Logger.Instance.LogInfo(
                            CallInfo.Site(),
                            "======================================================\n" +
                            "Fetched settings for following machines in the last invocation:\n" +
                            string.Join("\n", reprotectAgentSettings.ReplicationSettings.Keys) +
                            "\n\n" +
                            "Machines for which settings have been fetched till now:\n" +
                            string.Join("\n", allMachineSettings.ReplicationSettings.Keys) +
                            "\n\n" +
                            "Machines for which settings still have to be fetched:\n" +
                            string.Join("\n", sourceMachineIdsNotProcessedTillNow) +
                            "\n\n" +
                            "======================================================");
                        // The next request sends back the tracking id and machine id list from
                        // this response, so the service can answer with settings for the machines
                        // it has not sent yet.
                        settingsSyncTrackingId = reprotectAgentSettings.SettingsSyncTrackingId;
                        sourceMachineIds = reprotectAgentSettings.SourceMachineIds;
                    }
                }

                this.LoggerInstance.LogInfo(
                    CallInfo.Site(),
                    "Fetched reprotect agent settings from RCM successfully");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(CallInfo.Site(), ex, "RCM API invocation to fetch reprotect agent settings failed.");
                // Rethrows after logging, keeping the original stack trace, so the caller decides
                // whether to retry.
                throw;
            }
            finally
            {
                // Restore the original log context.
                Logger.Instance.SetLogContext(originalLogContext);
            }

            return allMachineSettings;
        }

        /// <summary>
        /// Returns a new instance of agent settings instance whose type is the
        /// same as <see cref="AgentSettingsBase"/>'s derived type.
        /// </summary>
        /// <returns>
        /// A new <see cref="ReprotectAgentSettings"/> instance.
        /// </returns>
        protected sealed override ReprotectAgentSettings InstantiateAgentSettings()
        {
            // The base class uses this to create an empty settings object of this agent's type.
            return new ReprotectAgentSettings();
        }

        /// <summary>
        /// Implements logic to retrieve the event hub uri from agent settings.
        /// </summary>
        /// <param name="agentSettings">
        /// Agent settings to be used to retrieve the value.
        /// </param>
        /// <returns>Telemetry event hub uri</returns>
        protected sealed override string GetTelemetryEventHubSasUriInternal(
            ReprotectAgentSettings agentSettings)
        {
            // A null settings object or missing telemetry settings gives null rather than an
            // exception.
            return agentSettings?.ComponentTelemetrySettings?.KustoEventHubUri;
        }

        /// <summary>
        /// Implements logic to retrieve the blob container uri from agent settings.
        /// </summary>
        /// <param name="agentSettings">
        /// Agent settings to be used to retrieve the value.
        /// </param>
        /// <returns>Blob container uri</returns>
        protected sealed override string GetTelemetryBlobContainerSasUriInternal(
            ReprotectAgentSettings agentSettings)
        {
            // Same as the event hub lookup: a missing level along the path gives null.
            return agentSettings?.ComponentTelemetrySettings?.DiagnosticsBlobContainerUri;
        }

        /// <summary>
        /// Returns vm monitoring blob container SAS Uri renewal time for the machine <paramref name="machineId"/>.
        /// </summary>
        /// <param name="agentSettings">
        /// Agent settings to be used to retrieve the value.
        /// </param>
        /// <param name="machineId">
        /// The Id of the machine for which the renewal is requested.
        /// </param>
        protected sealed override DateTime GetVmMonitoringSasUriRenewalTimeForSourceMachineInternal(
            ReprotectAgentSettings agentSettings,
            string machineId)
        {
            // The stored renewal time is read as ticks. A machine id with no replication entry
            // makes the indexer throw, and a missing monitoring settings object throws too.
            return new DateTime(
                agentSettings.ReplicationSettings[machineId].VmMonitoringMsgSettings.SasUriRenewalTimeUtc);
        }

        /// <summary>
        /// Implements protected machines IDs extraction from settings.
        /// </summary>
        /// <param name="agentSettings">
        /// Agent settings to be used to retrieve the value.
        /// </param>
        /// <returns>Protected machine IDs</returns>
        protected sealed override List<string> EnumerateProtectedSourceMachineIDsInternal(
            ReprotectAgentSettings agentSettings)
        {
            // The caller gets a deep copy, so changing the returned list leaves the held settings
            // untouched.
            return RcmDataContractUtils<List<string>>.RcmDeepClone(agentSettings.SourceMachineIds);
        }

        /// <summary>
        /// Implements enumeration of source machine IDs for which replication settings
        /// are available, using app settings.
        /// </summary>
        /// <param name="agentSettings">
        /// Agent settings to be used to retrieve the value.
        /// </param>
        /// <returns>
        /// The enumeration of source machine IDs for which replication settings
        /// are available.
        /// </returns>
        protected sealed override List<string> EnumerateMachineIDsForWhichReplicationSettingsArePresentInternal(
            ReprotectAgentSettings agentSettings)
        {
            // Builds a new list of the current keys, so the caller can remove machines while
            // walking it.
            return agentSettings.ReplicationSettings.Keys.ToList();
        }

        /// <summary>
        /// Implements disassociated source machine IDs extraction from settings.
        /// </summary>
        /// <param name="agentSettings">
        /// Agent settings to be used to retrieve the value.
        /// </param>
        /// <returns>Disassociated source machine IDs</returns>
        protected sealed override List<string> EnumerateDisassociatedMachinesInternal(ReprotectAgentSettings agentSettings)
        {
            // Deep copy, so the caller cannot change the held settings through the list.
            return RcmDataContractUtils<List<string>>.RcmDeepClone(agentSettings.DisassociatedSourceMachineIds);
        }

        /// <summary>
        /// Implements enumeration of source machine IDs for which
        /// protection is to be disabled (i.e. disassociated alongwith all artifacts purged) using
        /// agent settings.
        /// </summary>
        /// <param name="agentSettings">
        /// Agent settings to be used to retrieve the value.
        /// </param>
        /// <returns>
        /// The enumeration of purged source machine IDs.
        /// </returns>
        protected sealed override List<string> EnumeratePurgedMachinesInternal(
            ReprotectAgentSettings agentSettings)
        {
            // Deep copy of the ids whose protection is to be disabled, kept apart from the held
            // settings.
            return RcmDataContractUtils<List<string>>.RcmDeepClone(agentSettings.ProtectionDisabledSourceMachineIds);
        }

        /// <summary>
        /// Implements removal of machine-specific settings from existing settings
        /// object.
        /// </summary>
        /// <param name="agentSettings">
        /// Agent Settings from which to remove settings.
        /// </param>
        /// <param name="machineId">
        /// Machine ID for which to remove settings.
        /// </param>
        protected sealed override void RemoveMachineSettingsInternal(
            ReprotectAgentSettings agentSettings,
            string machineId)
        {
            // Removing a machine id that is not present does nothing and does not throw.
            agentSettings.ReplicationSettings.Remove(machineId);
        }

        /// <summary>
        /// Merges received settings into existing settings.
        /// </summary>
        /// <param name="existingAgentSettings">
        /// Existing agent settings.
        /// </param>
        /// <param name="receivedSettings">
        /// Newly received settings.
        /// </param>
        /// <returns>
        /// A new <see cref="ReprotectAgentSettings"/> instance
        /// containing merged settings.
        /// </returns>
        protected sealed override ReprotectAgentSettings MergeExistingSettings(
            ReprotectAgentSettings existingAgentSettings,
            ReprotectAgentSettings receivedSettings)
        {
            // The received settings win: the result starts as a deep copy of them, so every
            // top-level value (tracking id, machine id lists, telemetry settings) comes from the
            // latest response, and a machine present in both keeps the received entry.
            var mergedSettings = RcmDataContractUtils<ReprotectAgentSettings>.RcmDeepClone(receivedSettings);

            // Machines known only from earlier settings are carried over, so one response that
            // names just some machines never drops the rest. Their entries are added by reference
            // from the existing settings, not cloned.
            foreach (var previousMachineId in existingAgentSettings.ReplicationSettings.Keys)
            {
                if (!mergedSettings.ReplicationSettings.ContainsKey(previousMachineId))
                {
                    mergedSettings.ReplicationSettings.Add(previousMachineId,
                        existingAgentSettings.ReplicationSettings[previousMachineId]);
                }
            }

            return mergedSettings;
        }
    }
}
