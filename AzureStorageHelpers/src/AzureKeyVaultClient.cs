/*
 * Wraps a Key Vault KeyVaultClient and chooses where its access tokens come from: stored client
 * credentials (secret or certificate), a caller's delegate, or an Azure.Core TokenCredential. Each
 * constructor creates KeyVaultClient with a callback that the client invokes whenever it needs a
 * token. The credential constructors first store the client id and the secret or certificate. For
 * certificate credentials, GetAuthenticationResult builds an MSAL confidential client on each call
 * from the stored client id, certificate, region and cache setting, then acquires an app-only
 * token.
 */
namespace AzureStorageHelpers {
    using System;
    using System.Net.Http.Headers;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using Azure.Core;
    using Microsoft.Azure.KeyVault;
    using Microsoft.Identity.Client;
    using Microsoft.Identity.Web;

    public partial class AzureKeyVaultClient {
        /// <summary>
        /// Same parameter shape as the Key Vault authentication callback, so an instance can be
        /// passed through as that callback via Invoke.
        /// </summary>
        public delegate Task<string> GetAccessToken(string authority, string resource, string scope);

        private string clientId;
        private string clientSecret;
        private X509Certificate2 clientCertificate;
        private AzureKeyVaultAuthenticationType azureKeyVaultAuthenticationType;
        /// <summary>
        /// Region passed to WithAzureRegion when a caller asks for it; the four-argument
        /// constructor replaces it, and a null there keeps this value.
        /// </summary>
        private string aadEndpointRegion = "TryAutoDetect";
        /// <summary>
        /// When false, GetAuthenticationResult attaches an in-memory token cache to the app it
        /// builds before acquiring a token.
        /// </summary>
        private Boolean skipInMemoryTokenCache = false;

        public AzureKeyVaultClient(string clientId, string clientSecret) {
            this.azureKeyVaultAuthenticationType = AzureKeyVaultAuthenticationType.Secret;
            this.clientSecret = clientSecret;
            this.clientId = clientId;
            this.KeyVaultClient = new KeyVaultClient(this.GetAccessTokenInternal);
        }

        public AzureKeyVaultClient(string clientId, X509Certificate2 clientCertificate) {
            this.azureKeyVaultAuthenticationType = AzureKeyVaultAuthenticationType.Certificate;
            this.clientCertificate = clientCertificate;
            this.clientId = clientId;
            this.KeyVaultClient = new KeyVaultClient(this.GetAccessTokenInternal);
        }

        public AzureKeyVaultClient(string clientId, X509Certificate2 clientCertificate, string aadEndpointRegion, Boolean skipInMemoryTokenCache) {
            this.azureKeyVaultAuthenticationType = AzureKeyVaultAuthenticationType.Certificate;
            this.clientCertificate = clientCertificate;
            this.clientId = clientId;
            this.aadEndpointRegion = aadEndpointRegion ?? "TryAutoDetect";
            this.skipInMemoryTokenCache = skipInMemoryTokenCache;
            this.KeyVaultClient = new KeyVaultClient(this.GetAccessTokenInternal);
        }

        /// <summary>
        /// Credential fields stay unset here; every token comes from the caller's delegate.
        /// </summary>
        public AzureKeyVaultClient(GetAccessToken tokenCallback) {
            this.KeyVaultClient = new KeyVaultClient(tokenCallback.Invoke);
        }

        public AzureKeyVaultClient(TokenCredential tokenCredential, CancellationToken cancellationToken = default) {
            // The authority and scope supplied by Key Vault are ignored and only the resource is
            // used; the cancellation token captured here applies to every later token request.
            this.KeyVaultClient = new KeyVaultClient((string authority, string resource, string scope) => {
                return this.GetAccessTokenInternal(tokenCredential, resource, cancellationToken);
            });
        }

        internal KeyVaultClient KeyVaultClient { get; set; }

        private async Task<string> GetAccessTokenInternal(TokenCredential tokenCredential, string resource, CancellationToken cancellationToken) {
            AccessToken accessToken = await tokenCredential.GetTokenAsync(new TokenRequestContext(new string[] { $"{resource}/.default" }), cancellationToken);
            return accessToken.Token;
        }

        /// <summary>
        /// Authority validation is on, and WithSendX5C sends the certificate's chain with the
        /// request; the two branches differ only in whether the in-memory cache is added.
        /// </summary>
        private async Task<AuthenticationResult> GetAuthenticationResult(string authority, string[] scopes, Boolean useAzureRegion) {
                var builder = ConfidentialClientApplicationBuilder
                    .Create(this.clientId)
                    .WithAuthority(new Uri(authority), validateAuthority: true)
                    .WithCertificate(this.clientCertificate);

                if (useAzureRegion) {
                    builder.WithAzureRegion(aadEndpointRegion);
                }
                var app = builder.Build();

                if (this.skipInMemoryTokenCache) {
                    return await app.AcquireTokenForClient(scopes)
                        .WithSendX5C(true)
                        .ExecuteAsync();
                } else {
                    app.AddInMemoryTokenCache();
                    return await app.AcquireTokenForClient(scopes)
                        .WithSendX5C(true)
                        .ExecuteAsync();
                }
        }
    }
}
