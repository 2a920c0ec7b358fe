namespace RcmContract
{
    /// <summary>
    /// Holds the current and rollover thumbprints so a certificate can be replaced without a gap.
    /// </summary>
    public class ServerAuthDetailsBase
    {
        /// <summary>
        /// CN (Common Name) from the issuer certificate.
        /// </summary>
        public string ServerCertSigningAuthority
        {
            get;
            set;
        }

        /// <summary>
        /// Current authentication certificate thumbprint on the server.
        /// </summary>
        public string ServerCertThumbprint
        {
            get;
            set;
        }

        /// <summary>
        /// Rollover authentication certificate thumbprint on the server.
        /// This will be used to replace current authentication certificate, when it expires.
        /// </summary>
        public string ServerRolloverCertThumbprint
        {
            get;
            set;
        }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
