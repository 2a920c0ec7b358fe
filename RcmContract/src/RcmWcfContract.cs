using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Xml;
using Microsoft.RecoveryServices.RecoveryProviderService.Constants;

namespace RcmContract
{
    /// <summary>
    /// Service contract for app agent protocol over rest api
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IRcmAgentApi
    {
        /// <summary>
        /// Registers a machine and starts monitoring source agents if present. Internal/for protocol purpose only.
        /// New appliance should not touch this.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void RegisterMachine(RegisterMachineInput registerMachineInput);

        /// <summary>
        /// Modify machine. Internal/for protocol purpose only.
        /// New appliance should not touch this.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void ModifyMachine(RegisterMachineInput registerMachineInput);

        /// <summary>
        /// Unregisters a machine. Internal/for protocol purpose only.
        /// New appliance should not touch this.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void UnregisterMachine(string machineId);

        /// <summary>
        /// Registers source agent. Internal/for protocol purpose only.
        /// New appliance should not touch this.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void RegisterSourceAgent(RegisterSourceAgentInput registerSourceAgentInput);

        /// <summary>
        /// Returns a single source agent's details. Internal/for protocol purpose only.
        /// New appliance should not touch this.
        /// </summary>
        [OperationContract]
        [WebGet]
        SourceAgentDetails GetSourceAgent(string sourceAgentId);

        /// <summary>
        /// Returns all source agent ids and data. Internal/for protocol purpose only.
        /// New appliance should not touch this.
        /// </summary>
        [OperationContract]
        [WebGet]
        List<SourceAgentDetails> EnumerateSourceAgents();

        /// <summary>
        /// Unregisters a source agent. Internal/for protocol purpose only.
        /// New appliance should not touch this.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void UnregisterSourceAgent(string sourceAgentId);

        /// <summary>
        /// Pushes local diagnostic logs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void SendDiagnosticLog(SendDiagnosticLogInput input);

        /// <summary>
        /// Pushes local monitoring messages.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void SendMonitoringMessage(SendMonitoringMessageInput input);

        /// <summary>
        /// Registers push install service.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void RegisterPushInstallService(RegisterPushInstallServiceInput input);

        /// <summary>
        /// Modifies push install service.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void ModifyPushInstallService(ModifyPushInstallServiceInput input);

        /// <summary>
        /// Gets push install settings.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        PushInstallSettings GetPushInstallSettings();

        /// <summary>
        /// Unregisters push install service.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void UnregisterPushInstallService(string agentId);

        /// <summary>
        /// Registers Mars
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void RegisterMars(RegisterMarsInput input);

        /// <summary>
        /// Modify Mars
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void ModifyMars(ModifyMarsInput input);

        /// <summary>
        /// Gets Mars settings
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        MarsSettings GetMarsSettings();

        /// <summary>
        /// Unregister Mars 
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void UnregisterMars(string agentId);

        /// <summary>
        /// Registers RCM proxy.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void RegisterRcmProxy(RegisterRcmProxyInput input);

        /// <summary>
        /// Modifies RCM proxy.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void ModifyRcmProxy(ModifyRcmProxyInput input);

        /// <summary>
        /// Unregisters RCM proxy.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void UnregisterRcmProxy(string agentId);

        /// <summary>
        /// Gets Proxy settings
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        RcmProxySettings GetRcmProxySettings(GetRcmProxySettingsInput getRcmProxySettingsInput);

        /// <summary>
        /// Call Rcm Agent API.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        String CallRcmAgentApi(CallRcmAgentApiInput callRcmAgentApiInput);

        /// <summary>
        /// Starts RCM proxy cert rollover
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        RcmWorkflowDetails StartRcmProxyCertRollover();

        /// <summary>
        /// Registers on-prem to azure mobility service.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void RegisterOnPremToAzureReplicationAgent(RegisterOnPremToAzureReplicationAgentInput input);

        /// <summary>
        /// Modifies on-prem to azure mobility service registration.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void ModifyOnPremToAzureReplicationAgent(ModifyOnPremToAzureReplicationAgentInput input);

        /// <summary>
        /// Unregisters on-prem to azure mobility service.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void UnregisterOnPremToAzureReplicationAgent(string agentId);

        /// <summary>
        /// Gets on-prem to azure mobility service settings.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        OnPremToAzureReplicationAgentSettings GetOnPremToAzureReplicationAgentSettings(GetOnPremToAzureReplicationAgentSettingsInput input);

        /// <summary>
        /// Sets resync required for on-prem to azure.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void OnPremToAzureSetResyncRequired(OnPremToAzureSetResyncRequiredInput replicationAgentSetResyncRequiredInput);

        /// <summary>
        /// Registers appliance for azure to on-prem. 
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void RegisterReprotectAgent(RegisterReprotectAgentInput input);

        /// <summary>
        /// Modifies reprotect agent for azure to on-prem.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void ModifyReprotectAgent(ModifyReprotectAgentInput input);

        /// <summary>
        /// Unregisters reprotect agent for azure to on-prem.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void UnregisterReprotectAgent(string agentId);

        /// <summary>
        /// Gets reprotect agent settings for azure to on-prem.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        ReprotectAgentSettings GetReprotectAgentSettings(GetReprotectAgentSettingsInput getReprotectAgentSettingsInput);

        /// <summary>
        /// Updates reprotect agent diff sync log cointainer sas uri for failback
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void AzureToOnPremRenewReprotectAgentDiffSyncLogCtrSasUri();

        /// <summary>
        /// Sets resync required for Azure to On-Prem.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void AzureToOnPremSetResyncRequired(AzureToOnPremSetResyncRequiredInput resyncRequiredInput);

        /// <summary>
        /// Registers process server.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void RegisterProcessServer(RegisterProcessServerInput registerProcessServerInput);

        /// <summary>
        /// Modifies process server.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void ModifyProcessServer(ModifyProcessServerInput modifyProcessServerInput);

        /// <summary>
        /// Unregisters process server.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void UnregisterProcessServer(string processServerId);

        /// <summary>
        /// Gets the process server settings.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        ProcessServerSettings GetProcessServerSettings(GetProcessServerSettingsInput input);

        /// <summary>
        /// Starts cert rollover for PS
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        RcmWorkflowDetails StartProcessServerCertRollover();
        
        /// <summary>
        /// Gets the azure to azure settings. Used by agent for replication.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToAzure)]
        [OperationContract]
        [WebGet]
        [Obsolete("Use GetAzureToAzureSourceAgentSettingsV2() instead.")]
        A2ASourceAgentReplicationSettings GetReplicationSettings();

        /// <summary>
        /// Gets the on-prem to azure source agent settings.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebGet]
        OnPremToAzureSourceAgentSettings GetOnPremToAzureSourceAgentSettings();

        /// <summary>
        /// Gets the azure to on-prem source agent settings.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebGet]
        SourceAgentAzureToOnPremSettings GetSourceAgentAzureToOnPremSettings();

        /// <summary>
        /// Gets the azure to azure replication setting
        /// Note: Added for backward compatibility
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToAzure)]
        [OperationContract]
        [WebGet]
        [Obsolete("Use GetAzureToAzureSourceAgentSettingsV2() instead.")]
        A2ASourceAgentReplicationSettings GetAzureToAzureSourceAgentSettings();

        /// <summary>
        /// Gets the azure to azure replication setting
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToAzure)]
        [OperationContract]
        [WebGet]
        A2ASourceAgentSettings GetAzureToAzureSourceAgentSettingsV2();

        /// <summary>
        /// Renews event hub sas uri without restarting the failover agent.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void RenewEventHubSasUri(RenewEventHubSasUriInput input);

        /// <summary>
        /// Renews log container sas uri.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void RenewLogContainerSasUri();

        /// <summary>
        /// Update failback log sas uris
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void AzureToOnPremRenewResyncLogCtrSasUri();

        /// <summary>
        /// Update failback source agent diff sync log ctr sas uri
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void AzureToOnPremRenewSourceAgentDiffSyncLogCtrSasUri();

        /// <summary>
        /// Updates agent job status.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void UpdateAgentJobStatus(RcmJob job);

        /// <summary>
        /// Server authorizes cs stack to call on permcnes direct
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        OnPremToAzureAuthorizeCsStackResponse OnPremToAzureAuthorizeCsStackRequest(OnPremToAzureAuthorizeCsStackRequestInput input);

        /// <summary>
        /// Server authorizes ALR on-prem machine to call azure direct
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        OnPremToAzureAuthorizeAlrMachineResponse OnPremToAzureAuthorizeAlrMachineRequest(OnPremToAzureAuthorizeAlrMachineRequestInput input);

        /// <summary>
        /// Informs azure to agent when full disk sync completes on psht for on-prem to azure
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void OnPremToAzureCompleteSync(OnPremToAzureCompleteSyncInput completeSyncInput);

        /// <summary>
        /// Informs source agent when full disk sync completes on for azure to on-prem
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void AzureToOnPremCompleteSync(AzureToOnPremCompleteSyncInput completeSyncInput);

        /// <summary>
        /// Service brick to update on-prem to azure agents with required components
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void InitiateOnPremToAzureAgentAutoUpgrade();

        /// <summary>
        /// Service brick to update azure to on-prem agents with required components
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void InitiateAzureToOnPremAgentAutoUpgrade();

        /// <summary>
        /// Tests connection. E2E connectivity test. Sample code.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void TestConnection(string message);

        /// <summary>
        /// Tests internal server error path.
        /// </summary>
        [OperationContract]
        [WebGet]
        void TestInternalServerErrorException();

        /// <summary>
        /// Tests invalid parameter error path.
        /// </summary>
        [OperationContract]
        [WebGet]
        void TestInvalidParameterException();

        /// <summary>
        /// Test agent event log event so that event log forwarding is wired for testing
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void TestAgentEventLogging();

        /// <summary>
        /// Encrypts given plain-text using DKDS
        /// </summary>
        /// <param name="plainText">Text to encrypt</param>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        string EncryptWithDKDS(string plainText);

        /// <summary>
        /// Decrypts given DKDS encrypted text
        /// </summary>
        /// <param name="encryptedText">Text to decrypt</param>
        [OperationContract]
        [WebInvoke(Method = "POST")]
        string DecryptWithDKDS(string encryptedText);
    }

    /// <summary>
    /// Service contract for gateway service protocol over rest api
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IRcmGatewayServiceApi
    {
        /// <summary>
        /// Registers appliance.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "registergatewayservice", Method = "POST")]
        void RegisterGatewayService(RegisterGatewayServiceInput registerGatewayServiceInput);

        /// <summary>
        /// Gets appliance details.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "gatewayid/{gatewayId}/getgatewayservice")]
        GatewayServiceDetails GetGatewayService(string gatewayId);

        /// <summary>
        /// Gets all appliance ids and associated data.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "getgatewayservices")]
        List<GatewayServiceDetails> EnumerateGatewayServices();

        /// <summary>
        /// Unregisters appliance.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "gatewayid/{gatewayId}/unregistergatewayservice", Method = "POST")]
        void UnregisterGatewayService(string gatewayId);

        /// <summary>
        /// Updates async job status.
        /// Job status can be in progress or completed/failed.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "updatejobstatus", Method = "POST")]
        void UpdateJobStatus(RcmJob job);

        /// <summary>
        /// Gets async job details.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "jobid/{jobId}/consumerid/{consumerId}/getjobdetails")]
        RcmJob GetJobDetails(string jobId, string consumerId);

        /// <summary>
        /// Completes resync for VM replication pair.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "CompleteResync", Method = "POST")]
        void CompleteResync(CompleteResyncInput completeResyncInput);

        /// <summary>
        /// Sets resync required for VM replication pair.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "SetResyncRequired", Method = "POST")]
        void SetResyncRequired(GatewaySetResyncRequiredInput gatewaySetResyncRequiredInput);

        /// <summary>
        /// Gets VM replication pair details.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "GetReplicationPairDetails", Method = "POST")]
        RcmReplicationPairDetails GetReplicationPairDetails(GetReplicationPairDetailsInput getReplicationPairDetailsInput);

        /// <summary>
        /// Completes initial replication.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.CbtVMwareToAzure)]
        [OperationContract]
        [WebInvoke(UriTemplate = "cbtcompleteinitialreplication", Method = "POST")]
        void CbtCompleteInitialReplication(CbtCompleteInitialReplicationInput completeInitialReplicationInput);

        /// <summary>
        /// Sets resync required.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.CbtVMwareToAzure)]
        [OperationContract]
        [WebInvoke(UriTemplate = "cbtsetresyncrequired", Method = "POST")]
        void CbtSetResyncRequired(CbtSetResyncRequiredInput cbtSetResyncRequiredInput);

        /// <summary>
        /// Complete resync.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "cbtcompleteresync", Method = "POST")]
        void CbtCompleteResync(CbtCompleteResyncInput cbtCompleteResyncInput);

        /// <summary>
        /// Ack from source agent or gateway that resume of replication is completed.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "cbtresumecompleted", Method = "POST")]
        void CbtResumeCompleted(CbtResumeCompletedInput cbtResumeCompletedInput);
    }

    /// <summary>
    /// Content type mapper that treats every incoming content type as raw.
    /// </summary>
    public class RcmRawContentTypeMapper : WebContentTypeMapper
    {
        /// <summary>
        /// Gets the message format for the given content type.
        /// </summary>
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            // Every content type maps to Raw, so the body reaches the operation as an unparsed
            // stream whatever the Content-Type header says. JSON or XML content types are never
            // bound to typed parameters through this mapper. An operation hosted behind it must
            // read the raw body itself.
            return WebContentFormat.Raw;
        }
    }

    /// <summary>
    /// Body writer that writes raw byte content.
    /// </summary>
    public class RcmRawContentWriter : BodyWriter
    {
        /// <summary>
        /// This holds the byte array reference given to the constructor; no copy is made here. If
        /// the caller changes the array before the body is written, the changed bytes go out.
        /// </summary>
        private byte[] content;

        /// <summary>
        /// Initializes a new instance of the RcmRawContentWriter class.
        /// </summary>
        public RcmRawContentWriter(byte[] content)
            : base(true)
        {
            // No null check is made here. A null array fails later in OnWriteBodyContents, when
            // Length is read, rather than at construction.
            this.content = content;
        }

        /// <summary>
        /// Writes the raw content as base64 body.
        /// </summary>
        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            // The bytes are wrapped in a single element named by RcmWebRoleConstants.RawFormat.
            // With WCF's raw encoder, that wrapper is what tells it to emit the bytes directly.
            // Renaming or nesting the element would change what goes on the wire.
            writer.WriteStartElement(RcmWebRoleConstants.RawFormat);
            // The whole array is written from offset zero. An empty array produces an empty
            // element, and the base(true) buffering flag lets WCF call this more than once for the
            // same message.
            writer.WriteBase64(this.content, 0, this.content.Length);
            writer.WriteEndElement();
        }
    }

}
