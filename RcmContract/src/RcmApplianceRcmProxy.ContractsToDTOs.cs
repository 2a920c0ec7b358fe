using System.ServiceModel;
using System.ServiceModel.Web;

namespace RcmContract
{
    #region Token Contracts

    /// <summary>
    /// Output token from CS contains a subset of fields that is present in the request. 
    /// Includes primitives that indicate success or failure of authorization.
    /// </summary>
    public class OnPremToAzureAuthorizeAlrMachineResponse
    {
        /// <summary>
        /// ResponseStatus tells success from failure; ResponseNonce and ReplySignature are blank
        /// for GET requests.
        /// </summary>
        public OnPremToAzureAuthorizeAlrMachineResponse() { }

        public string ResponseStatus { get; set; }

        public string ResponseAction { get; set; }

        /// <summary>
        /// Used when authMechanism == ClientSignature
        /// We simply echo the nonce in the request.
        /// 
        /// If monitoring API is hit (HttpMethod = GET), this is blank.
        /// </summary>
        public string ResponseNonce { get; set; }

        /// <summary>
        /// Used when authMechanism == ClientSignature
        /// To provide server authentication. Sent in body instead of header (for similar reason we 
        /// send custom headers in body instead of header)
        /// 
        /// If monitoring API is hit (HttpMethod = GET), this is blank.
        /// </summary>
        public string ReplySignature { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// Output token from CS contains a Response Status as success if the request was authenticated.
    /// In Case of the request having failed authentication this returns response status as failed with error message.
    /// </summary>
    public class OnPremToAzureAuthorizeCsStackResponse
    {
        /// <summary>
        /// This has the same shape as the request response above, with failure details reported
        /// through ResponseStatus.
        /// </summary>
        public OnPremToAzureAuthorizeCsStackResponse() { }

        public string ResponseStatus { get; set; }

        public string ResponseAction { get; set; }

        /// <summary>
        /// Used when authMechanism == ClientSignature
        /// We simply echo the nonce in the request.
        /// 
        /// If monitoring API is hit (HttpMethod = GET), this is blank.
        /// </summary>
        public string ResponseNonce { get; set; }

        /// <summary>
        /// Used when authMechanism == ClientSignature
        /// To provide server authentication. Sent in body instead of header (for similar reason we 
        /// send custom headers in body instead of header)
        /// 
        /// If monitoring API is hit (HttpMethod = GET), this is blank.
        /// </summary>
        public string ReplySignature { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    #endregion

    /// <summary>
    /// This has no constructor and no collections, so every field is null until it is set.
    /// </summary>
    public class RcmProxyCreateMobilityAgentConfigJobInput
    {
        public string BiosId { get; set; }

        /// <summary>
        /// FQDN of the client (the machine for which config is created)
        /// </summary>
        public string Fqdn { get; set; }

        /// <summary>
        /// Resolved config file path where the MA configuration file needs to 
        /// be created.
        /// </summary>
        public string ConfigFilePath { get; set; }

        /// <summary>
        /// ToString also scrubs this small input, for consistency with the other contracts.
        /// </summary>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// It adds no fields to the base health message; the type marks the RCM proxy as the sender.
    /// </summary>
    public class RcmProxyComponentHealthMsg : ApplianceComponentHealthMsgBase
    {
        public RcmProxyComponentHealthMsg() { }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// The component name "RcmProxy" is fixed here, like the other message contexts.
    /// </summary>
    public class RcmProxyMessageContext : ApplianceComponentMsgCtxtBase
    {
        public RcmProxyMessageContext(string tenantId, string objectId, string applianceId, string subscriptionId, string containerId, string resourceId, string resourceLocation, string protectionScenario) : base(tenantId, objectId, applianceId, "RcmProxy", subscriptionId, containerId, resourceId, resourceLocation, protectionScenario) { }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
