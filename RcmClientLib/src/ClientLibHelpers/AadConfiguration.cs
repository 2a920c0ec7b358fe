namespace ClientLibHelpers
{
    /// <summary>
    /// Service principal that signs in for the calls: the app (client) id with its certificate,
    /// the authority to sign in at, and the audience whose token the calls carry.
    /// </summary>
    public class AadConfiguration
    {
        public AadConfiguration(string authority, string clientId, string certificateThumbprint, string audience)
        {
            this.Authority = authority;
            this.ClientId = clientId;
            this.CertificateThumbprint = certificateThumbprint;
            this.Audience = audience;
        }

        public string Authority { get; }

        public string ClientId { get; }

        public string CertificateThumbprint { get; }

        public string Audience { get; }
    }
}
