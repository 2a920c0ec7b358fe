// Stand-in for Microsoft.Identity.Client: a confidential client app whose client-credentials
// sign-in always succeeds and hands out a token made from the client id and the scopes.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Identity.Client
{
    public class ConfidentialClientApplicationBuilder
    {
        private string clientId;

        public static ConfidentialClientApplicationBuilder Create(string clientId)
        {
            return new ConfidentialClientApplicationBuilder { clientId = clientId };
        }

        /// <summary>
        /// The authority and the certificate are ignored here. The token below is base64 text of
        /// the client id and scopes, not a signed token issued by the identity platform.
        /// </summary>
        public ConfidentialClientApplicationBuilder WithAuthority(string authorityUri) => this;

        public ConfidentialClientApplicationBuilder WithCertificate(X509Certificate2 certificate) => this;

        public IConfidentialClientApplication Build() => new ConfidentialClientApplication(this.clientId);
    }

    public interface IConfidentialClientApplication
    {
        AcquireTokenForClientParameterBuilder AcquireTokenForClient(IEnumerable<string> scopes);
    }

    internal class ConfidentialClientApplication : IConfidentialClientApplication
    {
        private readonly string clientId;

        internal ConfidentialClientApplication(string clientId) => this.clientId = clientId;

        public AcquireTokenForClientParameterBuilder AcquireTokenForClient(IEnumerable<string> scopes)
        {
            return new AcquireTokenForClientParameterBuilder(
                Convert.ToBase64String(Encoding.UTF8.GetBytes(this.clientId + "|" + string.Join(" ", scopes))));
        }
    }

    public class AcquireTokenForClientParameterBuilder
    {
        private readonly string token;

        internal AcquireTokenForClientParameterBuilder(string token) => this.token = token;

        public Task<AuthenticationResult> ExecuteAsync() => Task.FromResult(new AuthenticationResult { AccessToken = this.token });
    }

    public class AuthenticationResult
    {
        public string AccessToken { get; internal set; }
    }
}
