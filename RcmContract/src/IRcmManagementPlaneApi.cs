/*
 * Declares the WCF service contract for the Rcm management plane: each operation binds an HTTP
 * route to one method, with GET for reads whose ids come from the URL path and POST for commands
 * that carry one input object in the request body. Most commands that change protection state
 * return RcmWorkflowDetails, the same type GetWorkflowDetails returns when given a workflow id.
 * Operations are grouped by replication scenario, and many carry a ProtectionScenario attribute
 * naming that scenario. Because sessions are disallowed, the contract itself imposes no call order
 * and holds no state between calls. Three enums at the end list the values for mobility agent
 * distributions, geographies and download link types.
 */
using System;
using System.Collections.Generic;

using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Description;

namespace RcmContract
{
    /// <summary>
    /// SessionMode.NotAllowed makes every call stand alone, so no operation may rely on state left
    /// by an earlier call on the same channel. Any state a multi-step flow needs, such as a
    /// workflow or protection pair id, must travel in each request.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IRcmManagementPlaneApi
    {
        //
        // Wake the Rcm system workflow from a workflow id.
        //
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "wakeupsystemworkflow")]
        void WakeupSystemWorkflow(String workflowId);

        //
        // Azure to Azure identity registration related apis.
        //
        [ProtectionScenario(ProtectionScenarioType.AzureToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "azuretoazureregisteridentity")]
        void AzureToAzureRegisterIdentity(AzureToAzureRegisterIdentityInput azureToAzureRegisterIdentityInput);

        //
        // AzureToOnPrem identity registration related apis.
        //

        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "azuretoonpremregisteridentity")]
        void AzureToOnPremRegisterIdentity(AzureToOnPremRegisterIdentityInput azureToOnPremRegisterIdentityInput);

        //
        // OnPremToAzure identity registration related apis.
        //

        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "onpremtoazureregisteridentity")]
        void OnPremToAzureRegisterIdentity(OnPremToAzureRegisterIdentityInput onPremToAzureRegisterIdentityInput);

        //
        // CBT identity registration related APIs.
        // Acquired only for the sole VMware to Azure scenario via CBT.
        //

        [ProtectionScenario(ProtectionScenarioType.CbtVMwareToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtregisteridentity")]
        void CbtRegisterIdentity(CbtRegisterIdentityInput cbtRegisterIdentityInput);

        //
        // AzureToAzure identity unregistration related apis.
        //
        [ProtectionScenario(ProtectionScenarioType.AzureToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "azuretoazureunregisteridentity")]
        void AzureToAzureUnregisterIdentity(AzureToAzureUnregisterIdentityInput azureToAzureUnregisterIdentityInput);

        //
        // AzureToOnPrem identity unregistration related apis
        //
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "azuretoonpremunregisteridentity")]
        void AzureToOnPremUnregisterIdentity(AzureToOnPremUnregisterIdentityInput azureToOnPremUnregisterIdentityInput);

        //
        // OnPremToAzure identity unregistration related apis.
        //
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "onpremtoazureunregisteridentity")]
        void OnPremToAzureUnregisterIdentity(OnPremToAzureUnregisterIdentityInput onPremToAzureUnregisterIdentityInput);

        //
        // CBT identity unregistration related APIs.
        // Acquired only for the sole VMware to Azure scenario via CBT.
        //

        [ProtectionScenario(ProtectionScenarioType.CbtVMwareToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtunregisteridentity")]
        void CbtUnregisterIdentity(CbtUnregisterIdentityInput cbtUnregisterIdentityInput);

        //
        // Identity enumeration/identity details api
        //
        [OperationContract]
        [WebGet(UriTemplate = "tenantId/{tenantId}/objectId/{objectId}/identitydetails")]
        RegisteredIdentityDetails GetIdentityDetails(String tenantId, String objectId);

        /// <summary>
        /// Takes no parameters, so the route is a fixed path and the whole registered set comes
        /// back in one list. There is no paging at this level.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "enumerateIdentities")]
        List<RegisteredIdentityDetails> EnumerateIdentities();

        //
        // SetFabricDetails Related apis
        //
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "setfabricdetails")]
        void SetFabricDetails(SetFabricDetailsInput setFabricDetailsInput);

        //
        // Machine Enumeration related apis. 
        //

        [ProtectionScenario(ProtectionScenarioType.AzureToAzure)]
        [OperationContract]
        [WebGet(UriTemplate = "managementid/{managementId}/enumeratemachinesformanagementid")]
        List<String> EnumerateMachinesForManagementId(String managementId);

        /// <summary>
        /// The {machineId} segment of the URI template binds to the machineId parameter by name.
        /// Renaming either side breaks the binding, and the same holds for every templated GET
        /// below.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "machines/{machineId}/getmachinedetails")]
        MachineDetails GetMachineDetails(String machineId);

        //
        // Components related apis
        //

        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebGet(UriTemplate = "enumeratecomponents")]
        RcmComponentCollection EnumerateComponents();

        /// <summary>
        /// The component id travels as a path segment. Unlike EnumerateComponents, which returns a
        /// collection type, this returns a single RcmComponents value.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebGet(UriTemplate = "componentId/{componentId}/enumeratercmcomponentsusingid")]
        RcmComponents EnumerateRcmComponentsUsingId(string componentId);

        //
        // Sourceagent details related apis
        //
        [OperationContract]
        [WebGet(UriTemplate = "machines/{machineId}/getsourceagentdetails")]
        SourceAgentDetails GetSourceAgentDetails(String machineId);

        //
        // Enumerate Machine using BiosID. 
        //
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "enumeratemachinesusingbiosid")]
        List<MachineDetails> EnumerateMachinesUsingBiosId(EnumerateMachinesUsingBiosIdInput enumerateMachinesUsingBiosIdInput);


        //
        // Create, Modify and Remove Protection Group related apis
        //
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "createprotectiongroup")]
        ProtectionGroupDetails CreateProtectionGroup(CreateProtectionGroupInput createProtectionGroupInput);

        /// <summary>
        /// Returns workflow details rather than void. This means the policy change is handed to a
        /// workflow, whose progress is then read through GetWorkflowDetails.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "modifyprotectionpolicy")]
        RcmWorkflowDetails ModifyProtectionPolicy(ModifyProtectionPolicyInput modifyProtectionPolicyInput);

        /// <summary>
        /// Returns void, so the caller gets no workflow handle for the removal, unlike
        /// ModifyProtectionPolicy just above.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "removeprotectiongroup")]
        void RemoveProtectionGroup(RemoveProtectionGroupInput removeProtectionGroupInput);

        //
        // Enable protection apis
        //

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "enableprotectiontoazure")]
        RcmWorkflowDetails EnableProtectionToAzure(EnableProtectionToAzureInput enableProtectionInput);

        //
        // Add - Remove Disks
        //
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "adddisks")]
        RcmWorkflowDetails AddDisks(AddDisksInput addDisksInput);

        /// <summary>
        /// Mirrors AddDisks: a separate input type on a separate route, returning workflow details
        /// in the same way.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "removedisks")]
        RcmWorkflowDetails RemoveDisks(RemoveDisksInput removeDisksInput);



        //
        // Start Replication/Resync/PurgeProtection
        //

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "startreplication")]
        RcmWorkflowDetails StartReplication(StartReplicationInput startReplicationInput);

        /// <summary>
        /// Uses the generic resync route. The AzureToOnPrem and CBT flows each have their own
        /// resync operations, with scenario-specific input types, further down.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "startresync")]
        RcmWorkflowDetails StartResync(StartResyncInput startResyncInput);

        //
        // Disable protection workflow
        //
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "disableprotection")]
        RcmWorkflowDetails DisableProtection(DisableProtectionInput disableProtectionInput);

        /// <summary>
        /// Marked Obsolete, so a call through this interface gives callers a compiler warning.
        /// Implementers must still provide it, because it remains an interface member and a live
        /// route.
        /// </summary>
        [Obsolete("Use scenario specific purge protection API instead.")]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "purgeprotection")]
        void PurgeProtection(PurgeProtectionInput purgeProtectionInput);

        /// <summary>
        /// One of the scenario-specific purge operations. Like the OnPremToAzure and AzureToOnPrem
        /// variants, it returns void.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "azuretoazurepurgeprotection")]
        void AzureToAzurePurgeProtection(AzureToAzurePurgeProtectionInput purgeProtectionInput);

        /// <summary>
        /// Its template is written in mixed case, unlike most routes here. A client building URLs
        /// by hand must use the template text exactly as declared.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "UpdateVmArmId")]
        void UpdateVmArmId(UpdateVmArmIdInput updateVmArmIdInput);

        //
        // Get Protection Details and Workflow Details
        //
        [OperationContract]
        [WebGet(UriTemplate = "getprotectiondetails/{protectionPairId}")]
        RcmProtectionPairDetails GetProtectionDetails(String protectionPairId);

        /// <summary>
        /// Reads the details of any workflow by the id taken from the path. This is the read side
        /// for every operation here that returns RcmWorkflowDetails.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "workflow/{workflowId}/details")]
        RcmWorkflowDetails GetWorkflowDetails(String workflowId);

        /// <summary>
        /// Starts failover to Azure and returns the workflow that carries it out. The stop
        /// operations below end a failover in progress.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "startfailovertoazure")]
        RcmWorkflowDetails StartFailoverToAzure(StartFailoverToAzureInput startFailoverInput);

        /// <summary>
        /// The test-failover counterpart of StartFailoverToAzure, with its own input type and its
        /// own paired stop operation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "starttestfailovertoazure")]
        RcmWorkflowDetails StartTestFailoverToAzure(StartTestFailoverToAzureInput startTestFailoverInput);

        /// <summary>
        /// Returns workflow details. The CBT counterpart, CbtStopFailover, returns void instead.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "stopfailovertoazure")]
        RcmWorkflowDetails StopFailoverToAzure(StopFailoverToAzureInput stopFailoverToAzureInput);

        /// <summary>
        /// Ends a test failover. It is paired with StartTestFailoverToAzure in the same way that
        /// StopFailoverToAzure is paired with StartFailoverToAzure.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "stoptestfailovertoazure")]
        RcmWorkflowDetails StopTestFailoverToAzure(StopTestFailoverToAzureInput stopTestFailoverToAzureInput);

        /// <summary>
        /// A POST whose body is just the workflow id string, not a wrapper input object. It returns
        /// the details of the aborted workflow.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "abortworkflow")]
        RcmWorkflowDetails AbortWorkflow(String workflowId);

        /// <summary>
        /// Takes the bare protection pair id string as its POST body and returns nothing. Callers
        /// therefore get no workflow handle from a commit.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "commitfailovertoazure")]
        void CommitFailoverToAzure(string protectionPairId);


        //
        // Recovery points
        //

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "getrecoverypointdetailsforazure")]
        RecoveryPointDetailsForAzure GetRecoveryPointDetailsForAzure (GetRecoveryPointDetailsForAzureInput getRecoveryPointDetailsInput);

        /// <summary>
        /// The group-level form of GetRecoveryPointDetailsForAzure. It has its own input type but
        /// returns the same result type.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "getgrouprecoverypointdetailsforazure")]
        RecoveryPointDetailsForAzure GetGroupRecoveryPointDetailsForAzure (GetGroupRecoveryPointDetailsForAzureInput getGroupRecoveryPointDetailsInput);

        /// <summary>
        /// Returns a list of recovery point details for a single protection pair. An empty list is
        /// a possible result shape.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "getprotectionpairrecoverypointsforazure")]
        List<RecoveryPointDetailsForAzure> GetProtectionPairRecoveryPointsForAzure(GetProtectionPairRecoveryPointsForAzureInput getRecoveryPointsInput);

        /// <summary>
        /// The protection-group form of the list query above. Both share the
        /// RecoveryPointDetailsForAzure element type.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "getprotectiongrouprecoverypointsforazure")]
        List<RecoveryPointDetailsForAzure> GetProtectionGroupRecoveryPointsForAzure (GetProtectionGroupRecoveryPointsForAzureInput getRecoveryPointsInput);

        //
        // OnPremToAzure Protection workflows.
        //

        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "installmobilityservice")]
        RcmWorkflowDetails InstallMobilityService(InstallMobilityServiceInput installMobilityServiceInput);

        /// <summary>
        /// The scenario-specific enable call for OnPremToAzure. It sits apart from
        /// EnableProtectionToAzure and has its own input type.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "onpremtoazureenableprotection")]
        RcmWorkflowDetails OnPremToAzureEnableProtection(OnPremToAzureEnableProtectionInput enableProtectionInput);

        /// <summary>
        /// A notification call that returns void. The caller pushes details of the machine that was
        /// failed over into Azure and gets no result back.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "onpremtoazurenotifyfailedoverazuremachinedetails")]
        void OnPremToAzureNotifyFailedOverAzureMachineDetails(OnPremToAzureNotifyFailedOverAzureMachineDetailsInput input);

        /// <summary>
        /// The OnPremToAzure form of purge, replacing the obsolete generic PurgeProtection for this
        /// scenario.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "onpremtoazurepurgeprotection")]
        void OnPremToAzurePurgeProtection(OnPremToAzurePurgeProtectionInput purgeProtectionInput);

        /// <summary>
        /// One of two ways to switch a machine's appliance; the other, just below, goes through
        /// push installation. Each takes its own input type and returns a workflow.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "onpremtoazureswitchapplianceviacurrentlymappedappliance")]
        RcmWorkflowDetails OnPremToAzureSwitchApplianceViaCurrentlyMappedAppliance(OnPremToAzureSwitchApplianceViaCurrentlyMappedApplianceInput input);

        /// <summary>
        /// The push-installation route for an appliance switch. It is the counterpart of the
        /// currently-mapped-appliance route above.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "onpremtoazureswitchapplianceviapushinstallation")]
        RcmWorkflowDetails OnPremToAzureSwitchApplianceViaPushInstallation(OnPremToAzureSwitchApplianceViaPushInstallationInput input);

        /// <summary>
        /// Carries no ProtectionScenario attribute and returns void.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "removestaleappliance")]
        void RemoveStaleAppliance(RemoveStaleApplianceInput removeStaleApplianceInput);

        /// <summary>
        /// Sets failover custom properties for OnPremToAzure. The AzureToOnPrem scenario has a
        /// parallel operation with its own input type further down.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "setonpremtoazurefailovercustomproperties")]
        RcmWorkflowDetails SetOnPremToAzureFailoverCustomProperties(SetOnPremToAzureFailoverCustomPropertiesInput input);

        //
        // CBT Protection workflows.
        //

        [ProtectionScenario(ProtectionScenarioType.CbtVMwareToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtenableprotection")]
        [Obsolete("Use CbtEnableProtectionV2 instead.")]
        RcmWorkflowDetails CbtEnableProtection(CbtEnableProtectionInput enableProtectionInput);

        /// <summary>
        /// The V2 replacement named by the Obsolete message on CbtEnableProtection. It uses a
        /// separate input type, so the two routes do not share request bodies.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtenableprotectionv2")]
        RcmWorkflowDetails CbtEnableProtectionV2(CbtEnableProtectionV2Input enableProtectionInput);

        /// <summary>
        /// Begins the CBT replication sequence. Suspend, resume and resync follow below, each
        /// returning workflow details.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtstartreplication")]
        RcmWorkflowDetails CbtStartReplication(CbtStartReplicationInput startReplicationInput);

        /// <summary>
        /// The CBT-specific resync, using its own route and input type instead of the generic
        /// startresync.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtstartresync")]
        RcmWorkflowDetails CbtStartResync(CbtStartResyncInput cbtStartResyncInput);

        /// <summary>
        /// Pairs with CbtResumeReplication below. Each has a distinct input type, and both return
        /// the workflow that performs the change.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtsuspendreplication")]
        RcmWorkflowDetails CbtSuspendReplication(CbtSuspendReplicationInput cbtSuspendReplicationInput);

        /// <summary>
        /// Resumes replication for CBT. It is the counterpart of CbtSuspendReplication above.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtresumereplication")]
        RcmWorkflowDetails CbtResumeReplication(CbtResumeReplicationInput cbtResumeReplicationInput);

        /// <summary>
        /// Tagged with the CbtVMwareToAzure scenario. The V2 route just below takes the same
        /// CbtDisableProtectionInput type.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.CbtVMwareToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtdisableprotection")]
        RcmWorkflowDetails CbtDisableProtection(CbtDisableProtectionInput disableProtectionInput);

        /// <summary>
        /// Shares its input type with CbtDisableProtection, so one request body shape serves both
        /// routes. Only the route and the implementation behind it differ.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtdisableprotectionv2")]
        RcmWorkflowDetails CbtDisableProtectionV2(CbtDisableProtectionInput disableProtectionInput);

        /// <summary>
        /// Starts a CBT failover. Its stop counterpart, CbtStopFailover, returns void instead of
        /// workflow details.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtstartfailover")]
        RcmWorkflowDetails CbtStartFailover(CbtStartFailoverInput startFailoverInput);

        /// <summary>
        /// Starts a CBT test failover and returns the workflow that carries it out.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtstarttestfailover")]
        RcmWorkflowDetails CbtStartTestFailover(CbtStartTestFailoverInput startTestFailoverInput);

        /// <summary>
        /// Returns void, so a caller cannot get a workflow handle for the stop from this call.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtstopfailover")]
        void CbtStopFailover(CbtStopFailoverInput stopFailoverInput);

        /// <summary>
        /// Like CbtStopFailover, it returns no result. Success is shown only by the call completing
        /// without a fault.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtstoptestfailover")]
        void CbtStopTestFailover(CbtStopTestFailoverInput stopTestFailoverInput);


        /// <summary>
        /// A query sent as POST with a body input. It returns a list of the same
        /// RecoveryPointDetailsForAzure type that the non-CBT recovery point APIs use.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtqueryrecoverypoints")]
        List<RecoveryPointDetailsForAzure> CbtQueryRecoveryPoints(CbtQueryRecoveryPointsInput queryRecoveryPointsInput);

        /// <summary>
        /// The single-point form of CbtQueryRecoveryPoints, returning one recovery point details
        /// value.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtgetrecoverypoint")]
        RecoveryPointDetailsForAzure CbtGetRecoveryPoint(CbtGetRecoveryPointInput getRecoveryPointInput);

        /// <summary>
        /// A GET whose protected VM id is bound from the final path segment.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "cbtgetprotectedvmdetails/{protectedVmId}")]
        CbtProtectedVmDetails CbtGetProtectedVmDetails(String protectedVmId);

        /// <summary>
        /// Returns void, so the caller gets no workflow handle or result for the partition
        /// deletion.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "cbtdeletepartition")]
        void CbtDeletePartition(CbtDeletePartitionInput deletePartitionInput);



        /// <summary>
        /// Private endpoint management comes as add, update and delete operations, each with its
        /// own input type and each returning void.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "addprivateendpoint")]
        void AddPrivateEndpoint(AddPrivateEndpointInput addPrivateEndpointInput);

        /// <summary>
        /// Has its own input type, distinct from the add and delete inputs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "updateprivateendpoint")]
        void UpdatePrivateEndpoint(UpdatePrivateEndpointInput updatePrivateEndpointInput);

        /// <summary>
        /// Completes the add, update and delete set for private endpoints.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "deleteprivateendpoint")]
        void DeletePrivateEndpoint(DeletePrivateEndpointInput deletePrivateEndpointInput);


        /// <summary>
        /// Managed identity management comes as a pair of add and delete operations, each returning
        /// void.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "addmanagedidentity")]
        void AddManagedIdentity(AddManagedIdentityInput addManagedIdentityInput);

        /// <summary>
        /// The removal counterpart of AddManagedIdentity.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "deletemanagedidentity")]
        void DeleteManagedIdentity(DeleteManagedIdentityInput deleteManagedIdentityInput);


        // ===========================================================================================
        // ============================ CS Stack (Config Server) Related Stuff =======================
        // ===========================================================================================


        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "addcsstackmachine")]
        void AddCsStackMachine(AddCsStackMachineInput input);

        /// <summary>
        /// Undoes AddCsStackMachine. Both return void and take scenario-free input types.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "removecsstackmachine")]
        void RemoveCsStackMachine(RemoveCsStackMachineInput input);

        /// <summary>
        /// Returns workflow details, unlike the add and remove calls for CS stack machines, which
        /// return void.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "onpremtoazuremigratecsstackmachine")]
        RcmWorkflowDetails OnPremToAzureMigrateCsStackMachine(OnPremToAzureMigrateCsStackMachineInput input);

        /// <summary>
        /// Returns the workflow that performs the switch back to the CS stack.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "switchbacktocsstack")]
        RcmWorkflowDetails SwitchBackToCsStack(SwitchBackToCsStackInput input);



        /// <summary>
        /// Takes the same workflow id path parameter as GetWorkflowDetails. It returns a separate,
        /// extended debugging details type for that workflow.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "workflow/{workflowId}/extendeddebuggingdetails")]
        RcmWorkflowExtendedDebuggingDetails GetWorkflowExtendedDebuggingDetails(String workflowId);


        // ===========================================================================================
        // =============== AzureToOnPrem Protection workflows ========================================
        // ===========================================================================================

        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "createreprotectpolicy")]
        void CreateReprotectPolicy(CreateReprotectPolicyInput createReprotectPolicyInput);

        /// <summary>
        /// Returns workflow details. The create and remove calls for reprotect policies return
        /// void.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "modifyreprotectpolicy")]
        RcmWorkflowDetails ModifyReprotectPolicy(ModifyReprotectPolicyInput modifyReprotectPolicyInput);

        /// <summary>
        /// Completes the create, modify and remove set for reprotect policies.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "removereprotectpolicy")]
        void RemoveReprotectPolicy(RemoveReprotectPolicyInput removeReprotectPolicyInput);

        /// <summary>
        /// Starts reprotection in the AzureToOnPrem scenario and returns the workflow that carries
        /// it out.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "reprotect")]
        RcmWorkflowDetails Reprotect(ReprotectInput reprotectInput);

        /// <summary>
        /// Starts reprotect replication, with its own route separate from StartReplication.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "startreprotectreplication")]
        RcmWorkflowDetails StartReprotectReplication(StartReprotectReplicationInput input);

        /// <summary>
        /// The AzureToOnPrem resync, separate from both the generic and the CBT resync routes.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "azuretoonpremstartresync")]
        RcmWorkflowDetails AzureToOnPremStartResync(AzureToOnPremStartResyncInput input);

        /// <summary>
        /// Opens the final replication cycle. Commit and cancel follow as separate operations, each
        /// with its own input type.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "azuretoonpremstartfinalreplicationcycle")]
        RcmWorkflowDetails AzureToOnPremStartFinalReplicationCycle(AzureToOnPremStartFinalReplicationCycleInput input);

        /// <summary>
        /// Commits the final replication cycle opened by AzureToOnPremStartFinalReplicationCycle.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "azuretoonpremcommitfinalreplicationcycle")]
        RcmWorkflowDetails AzureToOnPremCommitFinalReplicationCycle(AzureToOnPremCommitFinalReplicationCycleInput input);

        /// <summary>
        /// Cancels the final replication cycle, as the alternative to commit.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "azuretoonpremcancelfinalreplicationcycle")]
        RcmWorkflowDetails AzureToOnPremCancelFinalReplicationCycle(AzureToOnPremCancelFinalReplicationCycleInput input);

        /// <summary>
        /// Returns an AzureToOnPrem-specific details type, not the RcmProtectionPairDetails
        /// returned by GetProtectionDetails.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebGet(UriTemplate = "getazuretoonpremprotectiondetails/{protectionPairId}")]
        RcmAzureToOnPremProtectionPairDetails GetAzureToOnPremProtectionDetails(String protectionPairId);

        /// <summary>
        /// The AzureToOnPrem form of disable protection, returning the workflow that carries it
        /// out.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "azuretoonpremdisableprotection")]
        RcmWorkflowDetails AzureToOnPremDisableProtection(AzureToOnPremDisableProtectionInput disableProtectionInput);

        /// <summary>
        /// The AzureToOnPrem purge form. Like the other scenario purges, it returns void.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "azuretoonprempurgeprotection")]
        void AzureToOnPremPurgeProtection(AzureToOnPremPurgeProtectionInput purgeProtectionInput);

        /// <summary>
        /// The AzureToOnPrem counterpart of SetOnPremToAzureFailoverCustomProperties, with its own
        /// input type.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.AzureToOnPrem)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "setazuretoonpremfailovercustomproperties")]
        RcmWorkflowDetails SetAzureToOnPremFailoverCustomProperties(SetAzureToOnPremFailoverCustomPropertiesInput input);

        /// <summary>
        /// Pairs with DisableMobilityAgentAutoUpgrade. Enabling takes an input, while disabling
        /// takes none.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "enablemobilityagentautoupgrade")]
        void EnableMobilityAgentAutoUpgrade(EnableMobilityAgentAutoUpgradeInput input);

        /// <summary>
        /// Has no parameters, so the POST carries no body argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "disablemobilityagentautoupgrade")]
        void DisableMobilityAgentAutoUpgrade();

        /// <summary>
        /// Tagged OnPremToAzure. It starts an agent upgrade as a workflow, unlike the auto-upgrade
        /// toggles above, which return void.
        /// </summary>
        [ProtectionScenario(ProtectionScenarioType.OnPremToAzure)]
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "startmobilityagentupgrade")]
        RcmWorkflowDetails StartMobilityAgentUpgrade(StartMobilityAgentUpgradeInput input);


        //
        // Azure site recovery related apis.
        //

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "registerazuresiterecoverycluster")]
        void RegisterAzureSiteRecoveryCluster(RegisterAzureSiteRecoveryClusterInput registerClusterInput);

        /// <summary>
        /// The counterpart of RegisterAzureSiteRecoveryCluster. Both return void.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "unregisterazuresiterecoverycluster")]
        void UnregisterAzureSiteRecoveryCluster(UnregisterAzureSiteRecoveryClusterInput unregisterClusterInput);

        /// <summary>
        /// A POST that returns source cluster details for the given input.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "fetchsourceclusterdetails")]
        SourceClusterDetails FetchSourceClusterDetails(FetchSourceClusterDetailsInput input);

        //
        // Sample validation apis
        //
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "startsampleworkflow")]
        String StartSampleWorkflow(StartSampleWorkflowInput wfInput);

        /// <summary>
        /// Takes a single string as its POST body. Its format is set by the caller and the
        /// implementation, not by this contract.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "getlastautoresyncwfdetailsforreplication")]
        RcmWorkflowDetails GetLastAutoResyncWfDetailsForReplication(String concatenatedMachineAndDiskId);


    }

    /// <summary>
    /// Lists the distributions a mobility agent can target. Windows holds 0, so it is also the
    /// value of an unset field of this type.
    /// </summary>
    public enum MobilityAgentDistroName
    {
        /// <summary>
        /// Being the zero value, Windows is what default(MobilityAgentDistroName) yields.
        /// </summary>
        Windows = 0,
        /// <summary>
        /// Values run without gaps from 0 to 19. A new distribution needs the next free number so
        /// existing values stay stable.
        /// </summary>
        DEBIAN7_64 = 1,
        DEBIAN8_64 = 2,
        DEBIAN9_64 = 3,
        DEBIAN10_64 = 4,
        OL6_64 = 5,
        OL7_64 = 6,
        OL8_64 = 7, 
        RHEL5_64 = 8,
        RHEL6_64 = 9,
        /// <summary>
        /// Each member's number is fixed explicitly, so reordering members does not change any
        /// value.
        /// </summary>
        RHEL7_64 = 10,
        RHEL8_64 = 11,
        SLES11_SP3_64 = 12,
        SLES11_SP4_64 = 13,
        SLES12_64 = 14,
        SLES15_64 = 15,
        UBUNTU_14__04_64 = 16,
        UBUNTU_16__04_64 = 17,
        UBUNTU_18__04_64 = 18,
        /// <summary>
        /// The highest value, 19. A new member added after it would take 20.
        /// </summary>
        UBUNTU_20__04_64 = 19
    }

    /// <summary>
    /// Lists the geography names the mobility agent supports. ALL holds 0, so an unset field of
    /// this type reads as ALL.
    /// </summary>
    public enum MobilityAgentSupportedGeoName
    {
        /// <summary>
        /// As the zero value, ALL is what default(MobilityAgentSupportedGeoName) yields.
        /// </summary>
        ALL = 0,
        /// <summary>
        /// Values run without gaps from 0 to 55, each assigned explicitly.
        /// </summary>
        ACL = 1,
        ACL2 = 2,
        AE = 3,
        ASE = 4,
        BJB = 5,
        BJB2 = 6,
        BRS = 7,
        CCY = 8,
        CNC = 9,
        CNE = 10,
        CUS = 11,
        EA = 12,
        ECY = 13,
        EUS = 14,
        EUS2 = 15,
        FRC = 16,
        FRS = 17,
        GEC = 18,
        /// <summary>
        /// Explicit numbering keeps every member's value fixed even if the list order changes.
        /// </summary>
        GN = 19,
        GNE = 20,
        GWC = 21,
        INC = 22,
        INS = 23,
        INW = 24,
        JPE = 25,
        JPW = 26,
        KRC = 27,
        KRS = 28,
        NCUS = 29,
        NE = 30,
        NWE = 31,
        NWW = 32,
        SAN = 33,
        SAW = 34,
        SCUS = 35,
        SEACAN = 36,
        SEA = 37,
        SHA = 38,
        SHA2 = 39,
        SZN = 40,
        SZW = 41,
        UAC = 42,
        UAN = 43,
        UDC = 44,
        UDE = 45,
        UGA = 46,
        UGI = 47,
        UGT = 48,
        UGV = 49,
        UKS = 50,
        UKW = 51,
        WCUS = 52,
        WE = 53,
        WUS = 54,
        /// <summary>
        /// The last member, 55. The trailing comma is allowed, and a new member would follow at 56.
        /// </summary>
        WUS2 = 55,
    }

    /// <summary>
    /// Lists where a mobility agent package can be downloaded from. DownloadCenter holds 0 and is
    /// the default.
    /// </summary>
    public enum MobilityAgentDownloadLinkType
    {
        /// <summary>
        /// Being the zero value, DownloadCenter is what an unset field of this type holds.
        /// </summary>
        DownloadCenter = 0,
        Appliance = 1,
        /// <summary>
        /// The highest value, 2. The three values are contiguous from 0.
        /// </summary>
        StorageAccount = 2
    }
}
