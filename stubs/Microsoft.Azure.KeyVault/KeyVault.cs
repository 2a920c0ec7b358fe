// Stand-in for Microsoft.Azure.KeyVault (+ .Models): so far the error a vault call throws, and the namespace that AzureKeyVaultExceptionErrorCode imports.
using System;
using Microsoft.Rest;

namespace Microsoft.Azure.KeyVault.Models
{
    public class Error { public string Code { get; set; } public string Message { get; set; } public Error InnerError { get; set; } }
    public class KeyVaultError { public Error Error { get; set; } }

    public class KeyVaultErrorException : Exception
    {
        public KeyVaultErrorException(string message) : base(message) { }
        public KeyVaultError Body { get; set; }
        public HttpResponseMessageWrapper Response { get; set; }
    }
}

namespace Microsoft.Azure.KeyVault
{
    internal static class Namespace { }
}
