/*
 * Holds the credentials, target ids and WCF channel proxies used to call the RCM services, and
 * stamps outgoing requests with matching headers. One constructor builds the management plane and
 * gateway channels and requires container, resource and location ids. The other builds only the
 * agent channel, with a caller-given proxy and binding, a raw content type mapper and a JSON
 * endpoint behavior, and leaves those ids null. AddCustomHeaders later reads which constructor
 * ran: a non-null AgentClient picks the auth type, and only non-blank ids become headers. Both
 * constructors keep the optional retry policy for the callers that invoke the channels.
 */
using ClientLibHelpers;
using LoggerInterface;
using RcmContract;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace RcmClientLib
{
    public class RcmCreds : ClientLibCreds
    {
        /// <summary>
        /// All three ids are checked before either channel is created, so a blank id throws
        /// ClientLibException first. Null, empty and whitespace-only values all count as blank.
        /// </summary>
        public RcmCreds(string serviceUrl,
            AadConfiguration aadConfig,
            ILoggerInterface logger,
            string containerId,
            string resourceId,
            string resourceLocation,
            RetryPolicy retryPolicy = null)
            : base(serviceUrl, aadConfig, logger)
        {
            if (string.IsNullOrWhiteSpace(containerId))
            {
                throw new ClientLibException("ContainerId must be specified.");
            }

            if (string.IsNullOrWhiteSpace(resourceId))
            {
                throw new ClientLibException("ResourceId must be specified.");
            }

            if (string.IsNullOrWhiteSpace(resourceLocation))
            {
                throw new ClientLibException("ResourceLocation must be specified.");
            }

            // Both channels get only an endpoint name, with no proxy, mapper, behaviors or
            // binding. AgentClient stays null, which AddCustomHeaders reads as the inter-service
            // case.
            this.ManagementPlaneClient = this.CreateChannel<IRcmManagementPlaneApi>(
                "rcmmgmtapi",
                null,
                null,
                null,
                null);

            this.GatewayServiceApiClient = this.CreateChannel<IRcmGatewayServiceApi>(
                "rcmgatewayapi",
                null,
                null,
                null,
                null);

            this.ContainerId = containerId;
            this.ResourceId = resourceId;
            this.ResourceLocation = resourceLocation;
            this.RetryPolicy = retryPolicy;
        }

        /// <summary>
        /// Only AgentClient is created here. ContainerId, ResourceId and ResourceLocation stay
        /// null, so AddCustomHeaders never adds their headers for an instance built this way.
        /// </summary>
        public RcmCreds(string serviceUrl,
            AadConfiguration aadConfig,
            ILoggerInterface logger,
            Proxy webproxy,
            WebHttpBinding binding,
            RetryPolicy retryPolicy = null)
            : base(serviceUrl, aadConfig, logger)
        {
            // The JSON behavior list and the raw content type mapper go to CreateChannel for the
            // agent channel only, along with the caller's proxy and binding.
            var jsonMessages = new List<IEndpointBehavior>();
            jsonMessages.Add(new RcmClientJsonBehavior());

            this.AgentClient = this.CreateChannel<IRcmAgentApi>(
                "rcmagentapi",
                webproxy,
                new RcmRawContentTypeMapper(),
                jsonMessages,
                binding);

            this.RetryPolicy = retryPolicy;
        }

        public IRcmAgentApi AgentClient { get; private set; }

        public IRcmManagementPlaneApi ManagementPlaneClient { get; private set; }

        public IRcmGatewayServiceApi GatewayServiceApiClient { get; private set; }

        public string ContainerId { get; private set; }

        public string ResourceId { get; private set; }

        public string ResourceLocation { get; private set; }

        public RetryPolicy RetryPolicy { get; private set; }

        /// <summary>
        /// Each header is added only when the request does not already carry it. Values set earlier
        /// on the message therefore win, and calling this twice adds no duplicates.
        /// </summary>
        public override void AddCustomHeaders(Message request)
        {
            HttpRequestMessageProperty httpRequestProperty;
            object httpRequestPropertyObject;
            // Reuses the HTTP property already on the message so its existing headers are kept;
            // otherwise it starts an empty one, which is attached at the end.
            if (request.Properties.TryGetValue(
                HttpRequestMessageProperty.Name,
                out httpRequestPropertyObject))
            {
                httpRequestProperty = httpRequestPropertyObject as HttpRequestMessageProperty;
            }
            else
            {
                httpRequestProperty = new HttpRequestMessageProperty();
            }

            // The value is the token type and the token joined by one space: a type T and a token
            // X give "T X".
            var authzHeader = $"{this.TokenType()} {this.AuthToken}";
            if (httpRequestProperty.Headers["Authorization"] == null)
            {
                httpRequestProperty.Headers.Add(
                    "Authorization",
                    authzHeader);
            }

            if (httpRequestProperty.Headers["x-ms-authtype"] == null)
            {
                // AgentClient is set only by the agent constructor, so it tells the two kinds of
                // credentials apart.
                if (this.AgentClient != null)
                {
                    httpRequestProperty.Headers.Add(
                        "x-ms-authtype",
                        "AadOAuth2");
                }
                else
                {
                    httpRequestProperty.Headers.Add(
                        "x-ms-authtype",
                        "InterServiceAad");
                }
            }

            // Blank ids are skipped rather than sent as empty headers.
            if (httpRequestProperty.Headers["x-ms-container-id"] == null
                && !string.IsNullOrWhiteSpace(this.ContainerId))
            {
                httpRequestProperty.Headers.Add(
                    "x-ms-container-id",
                    this.ContainerId);
            }

            if (httpRequestProperty.Headers["x-ms-resource-id"] == null
                && !string.IsNullOrWhiteSpace(this.ResourceId))
            {
                httpRequestProperty.Headers.Add(
                    "x-ms-resource-id",
                    this.ResourceId);
            }

            if (httpRequestProperty.Headers["x-ms-resource-location"] == null
                && !string.IsNullOrWhiteSpace(this.ResourceLocation))
            {
                httpRequestProperty.Headers.Add(
                    "x-ms-resource-location",
                    this.ResourceLocation);
            }

            // The property is added only when none was found; a property found on the message was
            // changed in place and needs no re-adding.
            if (httpRequestPropertyObject == null)
            {
                request.Properties.Add(HttpRequestMessageProperty.Name, httpRequestProperty);
            }
        }
    }
}
