// Stand-in for Azure.Core: the token credential that AzureKeyVaultClient can be given, and what it hands back.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Azure.Core
{
    public struct TokenRequestContext
    {
        public TokenRequestContext(string[] scopes) { Scopes = scopes; }
        public string[] Scopes { get; }
    }

    public struct AccessToken
    {
        public AccessToken(string accessToken, DateTimeOffset expiresOn) { Token = accessToken; ExpiresOn = expiresOn; }
        public string Token { get; }
        public DateTimeOffset ExpiresOn { get; }
    }

    public abstract class TokenCredential
    {
        public abstract Task<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken);
    }
}
