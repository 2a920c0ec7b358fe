/*
 * Data contracts shared by the RCM client and service: agent registration and settings inputs, job
 * and action records, the error body that the service answers with, and the message contexts of
 * source agents. Several types override ToString with RcmDataContractUtils.RcmSafeToString, which
 * writes their JSON with properties in name order; a type holding secrets blanks them on a deep
 * copy in its ToString. Under Json.NET, types marked [DataContract] serialize only their
 * [DataMember] properties, and the others serialize all public properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RcmContract
{
    /// <summary>
    /// Fields an agent sends when it registers; ModifyAgentInputBase repeats only the id, name,
    /// version, jobs and features of these.
    /// </summary>
    public abstract class RegisterAgentInputBase
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
        public string AgentVersion { get; set; }
        public string InstallationLocation { get; set; }
        public string ServiceName { get; set; }
        public string ServiceDisplayName { get; set; }
        /// <summary>
        /// Lists left null serialize as JSON null, not as an empty array.
        /// </summary>
        public List<string> SupportedJobs { get; set; }
        public List<string> SupportedFeatures { get; set; }
    }

    public abstract class ModifyAgentInputBase
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
        public string AgentVersion { get; set; }
        public List<string> SupportedJobs { get; set; }
        public List<string> SupportedFeatures { get; set; }
    }

    public abstract class GetSettingsInputBase
    {
        /// <summary>
        /// Echo of the tracking id of the last settings received; null on a first call.
        /// </summary>
        public string SettingsSyncTrackingId { get; set; }
    }

    /// <summary>
    /// Telemetry settings; the event hub and blob container URIs are SAS URIs.
    /// </summary>
    public abstract class TelemetrySettingsBase
    {
        public string KustoEventHubUri { get; set; }
        public string DiagnosticsBlobContainerUri { get; set; }
    }

    public class RcmJob
    {
        public string Id { get; set; }
        public RcmJobStatus Status { get; set; }

        /// <summary>
        /// With no remover the object is serialized directly, without the deep copy that a remover
        /// needs.
        /// </summary>
        public override string ToString() => RcmDataContractUtils.RcmSafeToString(this);
    }

    /// <summary>
    /// A gateway service's registration; GetGatewayService answers it back by Id.
    /// </summary>
    public class RegisterGatewayServiceInput
    {
        public string Id { get; set; }
    }

    public class GatewayServiceDetails
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Action on a replication pair; InputPayload is the JSON of the action's settings and may
    /// hold SAS URIs, so it is left out of the string form.
    /// </summary>
    public class RcmReplicationPairAction
    {
        public string DiskId { get; set; }
        public string ActionType { get; set; }
        public string InputPayload { get; set; }

        /// <summary>
        /// Worked example: DiskId "d1", ActionType "Resync" and any payload give JSON with DiskId
        /// "d1" and InputPayload "&lt;Removed&gt;", while this object keeps its own payload.
        /// </summary>
        public override string ToString()
        {
            // RcmSafeToString hands the lambda a copy made by a JSON round trip with throwOnError
            // set, so a copy that fails to parse throws instead of becoming null.
            return RcmDataContractUtils.RcmSafeToString(this, objectCopy =>
            {
                // Any payload, null included, is replaced; ObjectWithSecretsRemoved parses this
                // text back, so its copies carry "<Removed>" as the payload.
                objectCopy.InputPayload = "<Removed>";
                return objectCopy;
            });
        }
    }

    /// <summary>
    /// A monitoring message that a component pushes through RCM: the serialized message and its
    /// properties, keyed by MonitoringMsgEnum.MonitoringMessageProperty names.
    /// </summary>
    public class SendMonitoringMessageInput
    {
        public string SourceMachineId { get; set; }
        public string MessageBody { get; set; }
        /// <summary>
        /// Json.NET writes this dictionary as a JSON object of property name to value, so each key
        /// may appear only once.
        /// </summary>
        public Dictionary<string, string> MessageProperties { get; set; }
    }

    /// <summary>
    /// An action on a whole protected machine (its protection pair), e.g. ReportVmHealth.
    /// </summary>
    public class RcmProtectionPairAction
    {
        public string ActionType { get; set; }

        public override string ToString() => RcmDataContractUtils.RcmSafeToString(this);
    }

    /// <summary>
    /// With no parameterless constructor, Json.NET builds this from an error body through the
    /// constructor below, matching JSON properties to parameters by name; a property missing from
    /// the body gets the parameter type's default, null or false.
    /// </summary>
    [DataContract]
    public class RcmError
    {
        public RcmError(string errorCode, string message, string possibleCauses, string recommendedAction, string activityId,
            string errorSeverity, string errorCategory, bool isComponentReportedError, string componentId, string consumerId,
            string componentErrorCode, string componentErrorMessage, string componentErrorSeverity,
            string componentErrorPossibleCauses, string componentErrorRecommendedAction, bool isRetryableError,
            Dictionary<string, string> messageParameters, Dictionary<string, string> componentErrorMessageParameters)
        {
            this.ErrorCode = errorCode;
            this.Message = message;
            this.PossibleCauses = possibleCauses;
            this.RecommendedAction = recommendedAction;
            this.ActivityId = activityId;
            this.ErrorSeverity = errorSeverity;
            this.ErrorCategory = errorCategory;
            this.IsComponentReportedError = isComponentReportedError;
            this.ComponentId = componentId;
            this.ConsumerId = consumerId;
            this.ComponentErrorCode = componentErrorCode;
            this.ComponentErrorMessage = componentErrorMessage;
            this.ComponentErrorSeverity = componentErrorSeverity;
            this.ComponentErrorPossibleCauses = componentErrorPossibleCauses;
            this.ComponentErrorRecommendedAction = componentErrorRecommendedAction;
            this.IsRetryableError = isRetryableError;
            this.MessageParameters = messageParameters;
            this.ComponentErrorMessageParameters = componentErrorMessageParameters;
        }

        /// <summary>
        /// RcmClientHelper.ToRcmException treats a body without ErrorCode as no service error and
        /// lets the original exception through, so this must be set in any answer meant to become
        /// RcmException.
        /// </summary>
        [DataMember] public string ErrorCode { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public string PossibleCauses { get; set; }
        [DataMember] public string RecommendedAction { get; set; }
        [DataMember] public string ActivityId { get; set; }
        [DataMember] public string ErrorSeverity { get; set; }
        [DataMember] public string ErrorCategory { get; set; }
        [DataMember] public bool IsComponentReportedError { get; set; }
        [DataMember] public string ComponentId { get; set; }
        [DataMember] public string ConsumerId { get; set; }
        [DataMember] public string ComponentErrorCode { get; set; }
        [DataMember] public string ComponentErrorMessage { get; set; }
        [DataMember] public string ComponentErrorSeverity { get; set; }
        [DataMember] public string ComponentErrorPossibleCauses { get; set; }
        [DataMember] public string ComponentErrorRecommendedAction { get; set; }
        [DataMember] public bool IsRetryableError { get; set; }
        [DataMember] public Dictionary<string, string> MessageParameters { get; set; }
        [DataMember] public Dictionary<string, string> ComponentErrorMessageParameters { get; set; }

        public override string ToString() => RcmDataContractUtils.RcmSafeToString(this);
    }

    /// <summary>
    /// With no [DataMember] properties, this serializes as an empty JSON object.
    /// </summary>
    [DataContract]
    public class RcmWorkflowError
    {
    }

    /// <summary>
    /// Ids that a source agent stamps on the messages of one protection pair.
    /// </summary>
    public class SourceAgentProtectionPairMsgContext
    {
        /// <summary>
        /// Thirteen string parameters in a row: the compiler does not catch two swapped arguments,
        /// so callers must keep this order.
        /// </summary>
        public SourceAgentProtectionPairMsgContext(string tenantId, string objectId, string sourceMachineId, string targetServerId,
            string protectionSvcProtectionPairId, string protectionPairId, string protectionGroupId, string subscriptionId,
            string containerId, string resourceId, string resourceLocation, string vaultResourceArmId, string protectionScenario)
        {
            this.TenantId = tenantId;
            this.ObjectId = objectId;
            this.SourceMachineId = sourceMachineId;
            this.TargetServerId = targetServerId;
            this.ProtectionSvcProtectionPairId = protectionSvcProtectionPairId;
            this.ProtectionPairId = protectionPairId;
            this.ProtectionGroupId = protectionGroupId;
            this.SubscriptionId = subscriptionId;
            this.ContainerId = containerId;
            this.ResourceId = resourceId;
            this.ResourceLocation = resourceLocation;
            this.VaultResourceArmId = vaultResourceArmId;
            this.ProtectionScenario = protectionScenario;
        }

        public string TenantId { get; set; }
        public string ObjectId { get; set; }
        public string SourceMachineId { get; set; }
        public string TargetServerId { get; set; }
        public string ProtectionSvcProtectionPairId { get; set; }
        public string ProtectionPairId { get; set; }
        public string ProtectionGroupId { get; set; }
        public string SubscriptionId { get; set; }
        public string ContainerId { get; set; }
        public string ResourceId { get; set; }
        public string ResourceLocation { get; set; }
        public string VaultResourceArmId { get; set; }
        public string ProtectionScenario { get; set; }
    }

    /// <summary>
    /// The protection pair context plus the disk pair of one replication pair.
    /// </summary>
    public class SourceAgentReplicationPairMsgContext : SourceAgentProtectionPairMsgContext
    {
        /// <summary>
        /// Parameters come in a different order from the base constructor: each disk id follows its
        /// machine or server id and replicationPairId follows protectionGroupId, and the call below
        /// puts the shared ones back in base order.
        /// </summary>
        public SourceAgentReplicationPairMsgContext(string tenantId, string objectId, string sourceMachineId, string sourceDiskId,
            string targetServerId, string targetDiskId, string protectionSvcProtectionPairId, string protectionPairId,
            string protectionGroupId, string replicationPairId, string subscriptionId, string containerId, string resourceId,
            string resourceLocation, string vaultResourceArmId, string protectionScenario)
            : base(tenantId, objectId, sourceMachineId, targetServerId, protectionSvcProtectionPairId, protectionPairId,
                  protectionGroupId, subscriptionId, containerId, resourceId, resourceLocation, vaultResourceArmId, protectionScenario)
        {
            this.SourceDiskId = sourceDiskId;
            this.TargetDiskId = targetDiskId;
            this.ReplicationPairId = replicationPairId;
        }

        public string SourceDiskId { get; set; }
        public string TargetDiskId { get; set; }
        public string ReplicationPairId { get; set; }
    }

    public abstract class SourceAgentSyncProgressMsgBase
    {
        /// <summary>
        /// The base holds nothing to check: always valid, with an empty message.
        /// </summary>
        public virtual bool Validate(out string validationMsg)
        {
            // An out parameter must be assigned on every path; the base gives an empty string
            // rather than null.
            validationMsg = string.Empty;
            return true;
        }
    }

    public abstract class SourceAgentCompleteSyncInputBase
    {
    }

    /// <summary>
    /// No [DataMember] properties here, so under Json.NET this base adds nothing to a derived
    /// type's JSON.
    /// </summary>
    [DataContract]
    public abstract class ReplicationAsyncApiInputBase
    {
    }

    [DataContract]
    public class BlobStorageDiskInput : StorageProviderDiskInput
    {
        /// <summary>
        /// [IgnoreDataMember] keeps the provider type out of the JSON; it comes from the type
        /// itself, and the sealed override stops subclasses from changing it.
        /// </summary>
        [IgnoreDataMember]
        public sealed override StorageProviderType ProviderType => StorageProviderType.BlobStorage;

        public override string ToString() => RcmDataContractUtils.RcmSafeToString(this);
    }

    /// <summary>
    /// Adds nothing to its base except a ToString override that writes its JSON with no fields
    /// blanked.
    /// </summary>
    [DataContract]
    public class FailoverToAzureWorkflowUnManagedDiskDetails : FailoverToAzureWorkflowDiskDetailsBase
    {
        public override string ToString() => RcmDataContractUtils.RcmSafeToString(this);
    }
}
