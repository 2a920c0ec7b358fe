using System.Reflection;

namespace RcmContract
{
    /// <summary>
    /// VM replication pair msg context.
    /// </summary>
    public class RcmOnPremToAzureProtectionPairMsgContext : RcmProtectionPairMsgContextBase
    {
        /// <summary>
        /// Initializes a new instance of the RcmOnPremToAzureProtectionPairMsgContext class.
        /// </summary>
        public RcmOnPremToAzureProtectionPairMsgContext(string containerId,
                                                 string resourceId,
                                                 string resourceLocation,
                                                 string subscriptionId,
                                                 string sourceMachineId,
                                                 string targetServerId,
                                                 string protectionPairId,
                                                 string protectionGroupId)
            : base(containerId,
                   resourceId,
                   resourceLocation,
                   subscriptionId,
                   sourceMachineId,
                   targetServerId,
                   protectionPairId,
                   protectionGroupId)
        {
        }

        /// <summary>
        /// To string.
        /// </summary>
        /// <returns>Instance string.</returns>
        public override string ToString()
        {
            // Routed through the shared safe formatter so that logging a context behaves the same
            // as the base class, rather than relying on the default type-name output.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// Rcm protection pair msg context base.
    /// </summary>
    public abstract class RcmProtectionPairMsgContextBase
    {
        /// <summary>
        /// Initializes a new instance of the RcmProtectionPairMsgContextBase class.
        /// </summary>
        public RcmProtectionPairMsgContextBase(
            string containerId,
            string resourceId,
            string resourceLocation,
            string subscriptionId,
            string sourceMachineId,
            string targetServerId,
            string protectionPairId,
            string protectionGroupId)
        {
            // The eight identifiers are copied straight in with no validation. Null or empty
            // values are kept as given, and consumers must tolerate them.
            this.ContainerId = containerId;
            // The argument order must match the derived constructor exactly. Every parameter is a
            // string, so swapping two of them compiles silently and mislabels the context.
            this.ResourceId = resourceId;
            this.ResourceLocation = resourceLocation;
            this.SubscriptionId = subscriptionId;
            // SourceMachineId, TargetServerId, ProtectionPairId and ProtectionGroupId have private
            // setters, so they are fixed after construction. The four fields above them can still
            // be reassigned by any caller.
            this.SourceMachineId = sourceMachineId;
            this.TargetServerId = targetServerId;
            this.ProtectionPairId = protectionPairId;
            this.ProtectionGroupId = protectionGroupId;
        }

        /// <summary>
        /// Gets the container id.
        /// </summary>
        public string ContainerId { get; set; }

        /// <summary>
        /// Gets the resource id.
        /// </summary>
        public string ResourceId { get; set; }

        /// <summary>
        /// Gets the location.
        /// </summary>
        public string ResourceLocation { get; set; }

        /// <summary>
        /// Gets the subscription id.
        /// </summary>
        public string SubscriptionId { get; set; }

        /// <summary>
        /// Gets the source machine id.
        /// </summary>
        public string SourceMachineId { get; private set; }

        /// <summary>
        /// Gets the target server id.
        /// </summary>
        public string TargetServerId { get; private set; }

        /// <summary>
        /// Gets the protection pair id.
        /// </summary>
        public string ProtectionPairId { get; private set; }

        /// <summary>
        /// Gets the protection group id.
        /// </summary>
        public string ProtectionGroupId { get; private set; }

        /// <summary>
        /// To string.
        /// </summary>
        /// <returns>Instance string.</returns>
        public override string ToString()
        {
            // All formatting of these contexts goes through RcmDataContractUtils.RcmSafeToString.
            // Overriding it in a subclass with field concatenation would bypass whatever that
            // helper does to the values.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// One of the parameter types of Trigger*ProtectionPairHealth method.
    /// </summary>
    /// <remarks>
    /// It is aggregation of health of components in context of protection pair.
    /// This aggregate calculation is being done at gateway.
    /// </remarks>
    public class TriggerAzureToAzureProtectionPairHealthMsg
    {
        /// <summary>
        /// Initializes a new instance of the TriggerAzureToAzureProtectionPairHealthMsg class.
        /// </summary>
        public TriggerAzureToAzureProtectionPairHealthMsg()
        {
        }

        /// <summary>
        /// To string.
        /// </summary>
        /// <returns>Instance string.</returns>
        public override string ToString()
        {
            // These trigger messages carry no fields; the type itself selects which health
            // aggregation runs. Adding a property changes what every caller sends and what gets
            // logged.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// One of the parameter types of Trigger*ProtectionPairHealth method.
    /// </summary>
    /// <remarks>
    /// It is aggregation of health of components in context of protection pair.
    /// This aggregate calculation is being done at gateway.
    /// </remarks>
    public class TriggerAzureToOnPremProtectionPairHealthMsg
    {
        /// <summary>
        /// Initializes a new instance of the TriggerAzureToOnPremProtectionPairHealthMsg class.
        /// </summary>
        public TriggerAzureToOnPremProtectionPairHealthMsg()
        {
        }

        /// <summary>
        /// To string.
        /// </summary>
        /// <returns>Instance string.</returns>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// One of the parameter types of Trigger*ProtectionPairHealth method.
    /// </summary>
    /// <remarks>
    /// It is aggregation of health of components in context of protection pair.
    /// This aggregate calculation is being done at gateway.
    /// </remarks>
    public class TriggerCbtHyperVToAzStackHCIProtectionPairHealthMsg
    {
        /// <summary>
        /// Initializes a new instance of the TriggerCbtHyperVToAzStackHCIProtectionPairHealthMsg class.
        /// </summary>
        public TriggerCbtHyperVToAzStackHCIProtectionPairHealthMsg()
        {
        }

        /// <summary>
        /// To string.
        /// </summary>
        /// <returns>Instance string.</returns>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// One of the parameter types of Trigger*ProtectionPairHealth method.
    /// </summary>
    /// <remarks>
    /// It is aggregation of health of components in context of protection pair.
    /// This aggregate calculation is being done at gateway.
    /// </remarks>
    public class TriggerCbtVMwareToAzStackHCIProtectionPairHealthMsg
    {
        /// <summary>
        /// Initializes a new instance of the TriggerCbtVMwareToAzStackHCIProtectionPairHealthMsg class.
        /// </summary>
        public TriggerCbtVMwareToAzStackHCIProtectionPairHealthMsg()
        {
        }

        /// <summary>
        /// To string.
        /// </summary>
        /// <returns>Instance string.</returns>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// One of the parameter types of Trigger*ProtectionPairHealth method.
    /// </summary>
    /// <remarks>
    /// It is aggregation of health of components in context of protection pair.
    /// This aggregate calculation is being done at gateway.
    /// </remarks>
    public class TriggerCbtVMwareToAzureProtectionPairHealthMsg
    {
        /// <summary>
        /// Initializes a new instance of the TriggerCbtVMwareToAzureProtectionPairHealthMsg class.
        /// </summary>
        public TriggerCbtVMwareToAzureProtectionPairHealthMsg()
        {
        }

        /// <summary>
        /// To string.
        /// </summary>
        /// <returns>Instance string.</returns>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// Parameter to trigger cluster health calulation method.
    /// </summary>
    /// <remarks>
    /// It is aggregation of health of components.
    /// This aggregate calculation is being done at gateway.
    /// </remarks>
    public class TriggerClusterHealthMsg
    {
        /// <summary>
        /// Initializes a new instance of the TriggerClusterHealthMsg class.
        /// </summary>
        public TriggerClusterHealthMsg()
        {
        }

        /// <summary>
        /// To string.
        /// </summary>
        /// <returns>Instance string.</returns>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// Parameter to trigger aggregage molink health calc
    /// </summary>
    /// <remarks>
    /// Example: Aggregate health of source vm, protection group, protection service
    /// </remarks>
    public class TriggerEntityHealthMonitoringMsg
    {
        /// <summary>
        /// Initializes a new instance of the TriggerEntityHealthMonitoringMsg class.
        /// </summary>
        public TriggerEntityHealthMonitoringMsg()
        {
        }

        /// <summary>
        /// To string.
        /// </summary>
        /// <returns>Instance string.</returns>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// One of the parameter types of Trigger*ProtectionPairHealth method.
    /// </summary>
    /// <remarks>
    /// It is aggregation of health of components in context of protection pair.
    /// This aggregate calculation is being done at gateway.
    /// </remarks>
    public class TriggerOnPremToAzureProtectionPairHealthMsg
    {
        /// <summary>
        /// Initializes a new instance of the TriggerOnPremToAzureProtectionPairHealthMsg class.
        /// </summary>
        public TriggerOnPremToAzureProtectionPairHealthMsg()
        {
        }

        /// <summary>
        /// To string.
        /// </summary>
        /// <returns>Instance string.</returns>
        public override string ToString()
        {
            // This one and the other empty trigger types use the same safe formatter. Their string
            // form therefore depends only on RcmSafeToString, not on the class.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }


    /// <summary>
    /// One of the parameter types of Trigger*ProtectionPairHealth method.
    /// </summary>
    /// <remarks>
    /// It is aggregation of health of components in context of protection pair.
    /// This aggregate calculation is being done at Rcm.
    /// </remarks>
    public class TriggerRcmApplianceHealthMsg
    {
        /// <summary>
        /// Initializes a new instance of the TriggerRcmApplianceHealthMsg class.
        /// </summary>
        public TriggerRcmApplianceHealthMsg()
        {
        }

        /// <summary>
        /// To string.
        /// </summary>
        /// <returns>Instance string.</returns>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
