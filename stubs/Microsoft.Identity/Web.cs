// Stand-in for Microsoft.Identity.Web: the in-memory token cache call (the sign-in stand-in keeps no cache to attach).
using Microsoft.Identity.Client;

namespace Microsoft.Identity.Web
{
    public static class TokenCacheExtensions
    {
        public static IConfidentialClientApplication AddInMemoryTokenCache(this IConfidentialClientApplication app) => app;
    }
}
