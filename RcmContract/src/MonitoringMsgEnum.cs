using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
namespace RcmContract
{
    /// <summary>
    /// RCM Monitoring Msg Enum Contract
    /// </summary>
    public class MonitoringMsgEnum
    {
        #region Monitoring msgs

        /// <summary>
        /// Source of messages that get transported via RCM
        /// </summary>
        public enum MonitoringMessageSource
        {
            /// <summary>
            /// Protection service will send this message
            /// </summary>
            ProtectionService,

            /// <summary>
            /// Rcm will send this message
            /// </summary>
            Rcm,

            /// <summary>
            /// Gateway service will send this message
            /// </summary>
            GatewayService,

            /// <summary>
            /// Source agent will send this message.
            /// </summary>
            SourceAgent,

            /// <summary>
            /// Process server will send this message.
            /// </summary>
            ProcessServer,

            /// <summary>
            /// Reprotect agent.
            /// </summary>
            ReprotectAgent,

            /// <summary>
            /// RcmProxy agent.
            /// </summary>
            RcmProxy,

            /// <summary>
            /// OnPremToAzureReplicationAgent
            /// </summary>
            OnPremToAzureReplicationAgent,

            /// <summary>
            /// PushInstallService
            /// </summary>
            PushInstallService,

            /// <summary>
            /// Mars agent
            /// </summary>
            Mars
        }

        /// <summary>
        /// Property for monitoring messages
        /// </summary>
        public enum MonitoringMessageProperty
        {
            /// <summary>
            /// MessageSource
            /// </summary>
            MessageSource,

            /// <summary>
            /// MessageType
            /// </summary>
            MessageType,

            /// <summary>
            /// MessageContext
            /// </summary>
            MessageContext,

            /// <summary>
            /// ClientRequestId
            /// </summary>
            ClientRequestId,

            /// <summary>
            /// ActivityId
            /// </summary>
            ActivityId,
            
            /// <summary>
            /// MSAgentCertificateBiosId
            /// </summary>
            MSAgentCertificateBiosId,

            /// <summary>
            /// MSAgentCertValidationEnabled
            /// </summary>
            MSAgentCertValidationEnabled
        }

        /// <summary>
        /// Types of messages.
        /// WARNING : Do not delete any enum entries. Always append to the end when adding new ones.
        /// </summary>
        /// <remarks>
        /// NOTE: 
        /// 1) We cannot delete any enum entries as the participating dataplane components
        /// (Gateway, SA , PS) can be older versions than the RCM version that require the deleted entries.
        /// 2) In RCM (newer version than any of the participating components), any new message type
        /// that is referenced in the user changeable platform settings (e.g.Monitoring message settings) as lookup
        /// but is not yet being used, we will need to handle it in RCMServer IsMonitoringMessageOfInterest
        /// and in RCMStorage InitializeNewEntity.)
        /// </remarks>
        public enum MessageType
        {
            /// <summary>
            /// Gateway replication pair resync progress update
            /// </summary>
            GatewayReplicationPairResyncProgressUpdate,

            /// <summary>
            /// Gateway replication pair health
            /// </summary>
            GatewayReplicationPairHealth,

            /// <summary>
            /// Gateway baseline bookmark
            /// </summary>
            GatewayBaselineBookmark,

            /// <summary>
            /// Rcm Azure to on-premises protection pair details
            /// </summary>
            RcmAzureToOnPremProtectionPairDetails,

            /// <summary>
            /// Rcm Azure to on-premises machine registration notification
            /// </summary>
            RcmAzureToOnPremMachineRegistrationNotification,

            /// <summary>
            /// Rcm protection pair resync completion
            /// </summary>
            RcmProtectionPairResyncCompletion,

            /// <summary>
            /// Rcm protection pair details
            /// </summary>
            RcmProtectionPairDetails,

            /// <summary>
            /// Rcm raise session priority
            /// </summary>
            RcmRaiseSessionPriority,

            /// <summary>
            /// Rcm protection health event
            /// </summary>
            RcmProtectionHealthEvent,

            /// <summary>
            /// Rcm source agent heart beat
            /// </summary>
            RcmSourceAgentHeartBeat,

            /// <summary>
            /// Rcm appliance health
            /// </summary>
            RcmApplianceHealth,

            /// <summary>
            /// Rcm appliance health event
            /// </summary>
            RcmApplianceHealthEvent,

            /// <summary>
            /// Rcm mobility agent upgrade started
            /// </summary>
            RcmMobilityAgentUpgradeStarted,

            /// <summary>
            /// Rcm mobility agent upgrade completion status
            /// </summary>
            RcmMobilityAgentUpgradeCompletionStatus,

            /// <summary>
            /// Rcm source cluster details
            /// </summary>
            RcmSourceClusterDetails,

            /// <summary>
            /// Rcm CBT initial replication completion
            /// </summary>
            RcmCbtInitialReplicationCompletion,

            /// <summary>
            /// Rcm CBT resync completion
            /// </summary>
            RcmCbtResyncCompletion,

            /// <summary>
            /// Rcm CBT protected VM details
            /// </summary>
            RcmCbtProtectedVmDetails,

            /// <summary>
            /// Rcm CBT resume completion
            /// </summary>
            RcmCbtResumeCompletion,

            /// <summary>
            /// Agent protection pair health
            /// </summary>
            AgentProtectionPairHealth,

            /// <summary>
            /// Agent protection pair health issues
            /// </summary>
            AgentProtectionPairHealthIssues,

            /// <summary>
            /// Agent admin log event
            /// </summary>
            AgentLogAdminEvent,

            /// <summary>
            /// Agent operational log event
            /// </summary>
            AgentLogOperationalEvent,

            /// <summary>
            /// Agent debug log event
            /// </summary>
            AgentLogDebugEvent,

            /// <summary>
            /// Agent analytic log event
            /// </summary>
            AgentLogAnalyticEvent,

            /// <summary>
            /// For telemetry in all agents.
            /// </summary>
            AgentTelemetrySourceV2,
            
            /// <summary>
            /// For telemetry in SRD
            /// </summary>
            AgentTelemetryInDskFltV2,

            /// <summary>
            /// For telemetry in SRD
            /// </summary>
            AgentTelemetrySrcTaskSchedV2,

            /// <summary>
            /// For telemetry in VACP
            /// </summary>
            AgentTelemetryVacpV2,

            /// <summary>
            /// For telemetry in SRD
            /// </summary>
            AgentTelemetryInDskFltV3,

            /// <summary>
            /// Agent shoebox event
            /// </summary>
            AgentShoeboxEvent,

            /// <summary>
            /// On-premises to Azure sync progress
            /// </summary>
            OnPremToAzureSyncProgress,

            /// <summary>
            /// On-premises to Azure VM health
            /// </summary>
            OnPremToAzureVmHealth,

            /// <summary>
            /// Reprotect agent Azure to on-premises VM health
            /// </summary>
            ReprotectAgentAzureToOnPremVmHealth,

            /// <summary>
            /// On-premises to Azure replication agent VM health
            /// </summary>
            OnPremToAzureReplicationAgentVmHealth,

            /// <summary>
            /// Process server protection pair health
            /// </summary>
            ProcessServerProtectionPairHealth,

            /// <summary>
            /// Process server component health
            /// </summary>
            ProcessServerComponentHealth,

            /// <summary>
            /// Appliance component health
            /// </summary>
            ApplianceComponentHealth,

            /// <summary>
            /// Azure to on-premises sync progress
            /// </summary>
            AzureToOnPremSyncProgress,

            /// <summary>
            /// Azure to on-premises VM health
            /// </summary>
            AzureToOnPremVmHealth,

            /// <summary>
            /// Protection pair health event
            /// </summary>
            ProtectionPairHealthEvent,

            /// <summary>
            /// Replication pair health event
            /// </summary>
            ReplicationPairHealthEvent,

            /// <summary>
            /// On-premises to Azure VM health event
            /// </summary>
            OnPremToAzureVmHealthEvent,

            /// <summary>
            /// On-premises to Azure disk health event
            /// </summary>
            OnPremToAzureDiskHealthEvent,

            /// <summary>
            /// Azure to on-premises VM health event
            /// </summary>
            AzureToOnPremVmHealthEvent,

            /// <summary>
            /// Azure to on-premises disk health event
            /// </summary>
            AzureToOnPremDiskHealthEvent,

            /// <summary>
            /// Appliance health event
            /// </summary>
            ApplianceHealthEvent,

            /// <summary>
            /// Trigger Rcm appliance health
            /// </summary>
            TriggerRcmApplianceHealth,

            /// <summary>
            /// Trigger Azure to Azure protection health monitoring
            /// </summary>
            TriggerAzureToAzureProtectionHealthMonitoring,

            /// <summary>
            /// Trigger on-premises to Azure protection health monitoring
            /// </summary>
            TriggerOnPremToAzureProtectionHealthMonitoring,

            /// <summary>
            /// Trigger Azure to on-premises protection health monitoring
            /// </summary>
            TriggerAzureToOnPremProtectionHealthMonitoring,

            /// <summary>
            /// Trigger CBT VMware to Azure protection health monitoring
            /// </summary>
            TriggerCbtVMwareToAzureProtectionHealthMonitoring,

            /// <summary>
            /// Trigger CBT Hyper-V to Azure Stack HCI protection health monitoring
            /// </summary>
            TriggerCbtHyperVToAzStackHCIProtectionHealthMonitoring,

            /// <summary>
            /// Trigger CBT VMware to Azure Stack HCI protection health monitoring
            /// </summary>
            TriggerCbtVMwareToAzStackHCIProtectionHealthMonitoring,

            /// <summary>
            /// Trigger cluster health monitoring
            /// </summary>
            TriggerClusterHealthMonitoring
        }

        /// <summary>
        /// GatewayMonitoringMessageProperty
        /// </summary>
        public enum GatewayMonitoringMessageProperty
        {
            /// <summary>
            /// GatewayMonitoringMessageProperty.Type
            /// </summary>
            Type
        }

        /// <summary>
        /// Priority of monitoring messages.
        /// </summary>
        public enum MessagePriority
        {
            /// <summary>
            /// Informational
            /// </summary>
            Informational,

            /// <summary>
            /// Critical
            /// </summary>
            Critical
        }
        #endregion
    }
}
