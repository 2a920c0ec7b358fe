// Stand-in for Microsoft.Identity.Client, the parts 001 calls beyond Client.cs: the builder options its key-vault
// sign-in sets (authority as a Uri, region, secret, x5c), which change nothing in the handed-out token, and MsalException.
using System;

namespace Microsoft.Identity.Client
{
    public static class ConfidentialClientBuilderOptions
    {
        public static ConfidentialClientApplicationBuilder WithAuthority(this ConfidentialClientApplicationBuilder builder, Uri authorityUri, bool validateAuthority) => builder.WithAuthority(authorityUri.ToString());
        public static ConfidentialClientApplicationBuilder WithAzureRegion(this ConfidentialClientApplicationBuilder builder, string azureRegion) => builder;
        public static ConfidentialClientApplicationBuilder WithClientSecret(this ConfidentialClientApplicationBuilder builder, string clientSecret) => builder;
        public static AcquireTokenForClientParameterBuilder WithSendX5C(this AcquireTokenForClientParameterBuilder builder, bool withSendX5C) => builder;
    }

    /// <summary>A failed sign-in.</summary>
    public class MsalException : Exception
    {
        public MsalException(string errorCode, string errorMessage) : base(errorMessage) { ErrorCode = errorCode; }
        public string ErrorCode { get; }
    }
}
