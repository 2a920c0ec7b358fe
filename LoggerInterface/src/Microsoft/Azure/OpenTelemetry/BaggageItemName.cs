/*
 * Baggage keys from which OTelLoggerInterfaceShim reads correlation, client request and language
 * values.
 */
namespace Microsoft.Azure.OpenTelemetry
{
    public static class BaggageItemName
    {
        public const string CorrelationRequestId = "x-ms-correlation-request-id";
        public const string ClientRequestId = "x-ms-client-request-id";
        public const string AcceptLanguage = "accept-language";
    }
}
