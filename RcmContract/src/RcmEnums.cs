using System.Collections;
using System.Collections.Generic;

namespace RcmContract
{
    /// <summary>
    /// Error tag category provides mapping to the reason for creating error tag.
    /// </summary>
    public enum ErrorTagCategory
    {
        /// <summary>
        /// To indicate that the error is caused by client requested operation.
        /// </summary>
        ClientError,

        /// <summary>
        /// To indicate that the error is caused by system and it is a reliability issue.
        /// </summary>
        SystemError,

        /// <summary>
        /// To indicate that the error is caused by client requested operation 
        /// but it is internal and should not be reported to clients.
        /// </summary>
        IgnorableSystemError,

        /// <summary>
        /// Some dependent component (default or specified) reported an error.
        /// </summary>
        ComponentReportedError
    }

    /// <summary>
    /// Client authentication type.
    /// </summary>
    public enum ClientAuthenticationType
    {
        /// <summary>Authenticate via passphrase</summary>
        Passphrase,

        /// <summary>Authenticate via certificate</summary>
        Certificate
    }

    /// <summary>
    /// Compute provider types.
    /// </summary>
    public enum ComputeProviderType
    {
        /// <summary>Vmware</summary>
        VMware,

        /// <summary>Azure</summary>
        Azure,

        /// <summary>HyperV</summary>
        HyperV
    }

    /// <summary>
    /// Certificate signing authority CA types.
    /// </summary>
    public enum CertificateSigningAuthority
    {
        /// <summary>
        /// SelfSigned.
        /// </summary>
        SelfSigned,

        /// <summary>
        /// Trusted Certifying Authority.
        /// </summary>
        TrustedCertAuthority
    }

    /// <summary>
    /// Extended location types
    /// </summary>
    public enum ExtendedLocationType
    {
        /// <summary>
        /// Represents Azure Stack edge site.
        /// </summary>
        EdgeZone
    }
}
