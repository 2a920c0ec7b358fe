namespace AzureStorageHelpers {
    using System.Threading.Tasks;
    using Microsoft.Identity.Client;

    public partial class AzureKeyVaultClient {
        /// <summary>
        /// The token callback of the client-id constructors: signs in for "{resource}/.default" with the
        /// secret, or with the certificate (through the region when one was configured).
        /// </summary>
        private async Task<string> GetAccessTokenInternal(string authority, string resource, string scope) {
            var scopes = new[] { $"{resource}/.default" };
            if (this.azureKeyVaultAuthenticationType == AzureKeyVaultAuthenticationType.Secret) {
                var app = ConfidentialClientApplicationBuilder.Create(this.clientId).WithAuthority(authority).WithClientSecret(this.clientSecret).Build();
                return (await app.AcquireTokenForClient(scopes).ExecuteAsync()).AccessToken;
            }

            return (await this.GetAuthenticationResult(authority, scopes, useAzureRegion: true)).AccessToken;
        }
    }
}
