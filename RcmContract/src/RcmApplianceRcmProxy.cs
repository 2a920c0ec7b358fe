using System.Collections.Generic;

namespace RcmContract
{
    #region Proxy Service

    /// <summary>
    /// ApiInput is passed through as a string, so its format depends on ApiName.
    /// </summary>
    public class CallRcmAgentApiInput
    {
        public CallRcmAgentApiInput() { }

        public string ApiName { get; set; }

        public string ApiInput { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class GetRcmProxySettingsInput : GetSettingsInputBase
    {
        public GetRcmProxySettingsInput()
        {
            // It starts empty, which means no source machine is reported as responsive.
            ResponsiveSourceMachineIds = new List<string>();
        }

        /// <summary>
        /// Source machine ids for which discovery info has been received from CX.
        /// </summary>
        public List<string> ResponsiveSourceMachineIds { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class ModifyRcmProxyInput : ModifyAgentInputBase
    {
        public ModifyRcmProxyInput()
        {
            IpAddresses = new List<string>();
        }

        public List<string> IpAddresses { get; set; }

        /// <summary>
        /// This is an int, so callers must check that the port is in range.
        /// </summary>
        public int Port { get; set; }

        public string NatIpAddress { get; set; }

        /// <summary>
        /// Auth details are nested, and their ToString scrubs them separately.
        /// </summary>
        public RcmProxyAuthDetails RcmProxyAuthDetails { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    #endregion

    #region Tokens

    /// <summary>
    /// Request input token: Contains the data required by the CS to authorize the CPS. Auth Signature part
    /// of the payload would be encrypted using the server's private key
    /// </summary>
    public class OnPremToAzureAuthorizeAlrMachineRequestInput
    {
        public OnPremToAzureAuthorizeAlrMachineRequestInput() { }

        /// <summary>
        /// The signature, nonce, action and version are sent together in the body. AuthAction and
        /// AuthVersion are carried in the body, not in headers.
        /// </summary>
        public string MobilityAgentResourceId { get; set; }

        public string BiosId { get; set; }

        public string ClientSignature { get; set; }

        public string ServerCertThumbprint { get; set; }

        /// <summary>
        /// Http Method 
        /// </summary>
        public string HttpMethod { get; set; }

        /// <summary>
        /// Primitive 1 - Random nonce
        /// Nonce used for authMechanism == ClientSignature
        /// </summary>
        public string AuthNonce { get; set; }

        /// <summary>
        /// Primitive 1 - Refer above for AuthnNonce
        /// Invoke-RestMethod does not let us specify a custom header. 
        /// So we move the header to request body.
        /// </summary>
        public string AuthAction { get; set; }

        /// <summary>
        /// Primitive 1 - Refer above for AuthnNonce
        /// Invoke-RestMethod does not let us specify a custom header. 
        /// So we move the header to request body.
        /// </summary>
        public string AuthVersion { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// Request input token: Contains the data required by the CS to authorize the CPS of CSStack type. 
    /// This has fields similar to the one defined under OnPremToAzureAuthorizeInput, but the relevant names are Agent
    /// </summary>
    public class OnPremToAzureAuthorizeCsStackRequestInput
    {
        public OnPremToAzureAuthorizeCsStackRequestInput() { }

        /// <summary>
        /// This differs from the request input above by using MachineId and Fqdn in place of
        /// MobilityAgentResourceId.
        /// </summary>
        public string MachineId { get; set; }

        public string BiosId { get; set; }

        public string Fqdn { get; set; }

        public string ClientSignature { get; set; }

        public string ServerCertThumbprint { get; set; }

        /// <summary>
        /// Http Method 
        /// </summary>
        public string HttpMethod { get; set; }

        /// <summary>
        /// Primitive 1 - Random nonce
        /// Nonce used for authMechanism == ClientSignature
        /// </summary>
        public string AuthNonce { get; set; }

        /// <summary>
        /// Primitive 1 - Refer above for AuthnNonce
        /// Invoke-RestMethod does not let us specify a custom header. 
        /// So we move the header to request body.
        /// </summary>
        public string AuthAction { get; set; }

        /// <summary>
        /// Primitive 1 - Refer above for AuthnNonce
        /// Invoke-RestMethod does not let us specify a custom header. 
        /// So we move the header to request body.
        /// </summary>
        public string AuthVersion { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// It adds no fields to the base auth details; the type names the proxy's credentials.
    /// </summary>
    public class RcmProxyAuthDetails : ServerAuthDetailsBase
    {
        public RcmProxyAuthDetails() { }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// SubscriptionId, ResourceGroup and PhysicalSite are needed only for the SDK cases described
    /// below; otherwise they may be empty.
    /// </summary>
    public class RegisterRcmProxyInput : RegisterAgentInputBase
    {
        public RegisterRcmProxyInput()
        {
            IpAddresses = new List<string>();
        }

        public List<string> IpAddresses { get; set; }

        public string NatIpAddress { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// Credentialless or CertificateBased
        /// </summary>
        public string ClientAuthenticationType { get; set; }

        public RcmProxyAuthDetails RcmProxyAuthDetails { get; set; }

        public string MobilityAgentConfigFolder { get; set; }

        /// <summary>
        /// Subscription Id of the SI
        /// This is required to create an Automation account in 
        /// SDK usecases (eg SI with Process Server)
        /// </summary>
        public string SubscriptionId { get; set; }

        /// <summary>
        /// Resource Group of the SI.
        /// This is required to create an Automation account in 
        /// SDK usecases (eg SI with Process Server)
        /// </summary>
        public string ResourceGroup { get; set; }

        /// <summary>
        /// Site name in PASling.
        /// This is required to create an Automation account in 
        /// SDK usecases (eg SI with Process Server)
        /// </summary>
        public string PhysicalSite { get; set; }

        public string CredentialLessRunAsAccountId { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    #endregion
}
