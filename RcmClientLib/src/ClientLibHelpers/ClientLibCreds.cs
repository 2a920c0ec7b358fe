using LoggerInterface;
using Microsoft.Identity.Client;
using RcmClientLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace ClientLibHelpers
{
    /// <summary>
    /// Sign-in token of a service principal plus WCF web channels to the service; every request
    /// of a channel made here gets its headers from AddCustomHeaders.
    /// </summary>
    public abstract class ClientLibCreds
    {
        private readonly IConfidentialClientApplication app;

        private readonly string[] scopes;

        protected ClientLibCreds(string serviceUrl, AadConfiguration aadConfig, ILoggerInterface logger)
        {
            this.ServiceUrl = serviceUrl;
            this.Logger = logger;
            this.scopes = new[] { aadConfig.Audience.TrimEnd('/') + "/.default" };
            this.app = ConfidentialClientApplicationBuilder.Create(aadConfig.ClientId)
                .WithAuthority(aadConfig.Authority)
                .WithCertificate(FindCertificate(aadConfig.CertificateThumbprint))
                .Build();
        }

        protected string ServiceUrl { get; }

        protected ILoggerInterface Logger { get; }

        /// <summary>
        /// Token for the audience, taken from the sign-in library (which caches it) on every read.
        /// </summary>
        public string AuthToken => this.app.AcquireTokenForClient(this.scopes).ExecuteAsync().Result.AccessToken;

        public virtual string TokenType() => "Bearer";

        /// <summary>
        /// Puts the headers of every call on the outgoing request message.
        /// </summary>
        public abstract void AddCustomHeaders(Message request);

        /// <summary>
        /// Channel to ServiceUrl/relativeUrl. Defaults: a web binding (transport security for
        /// https), the system proxy and RcmClientJsonBehavior's JSON bodies; caller behaviors run
        /// after the web behavior. Replies that the mapper calls raw come as RcmRawContentWriter's
        /// &lt;Binary&gt; body.
        /// </summary>
        protected T CreateChannel<T>(
            string relativeUrl,
            Proxy webproxy,
            WebContentTypeMapper contentTypeMapper,
            List<IEndpointBehavior> behaviors,
            WebHttpBinding binding)
        {
            var address = new Uri(this.ServiceUrl.TrimEnd('/') + "/" + relativeUrl);
            binding = binding ?? new WebHttpBinding(
                address.Scheme == Uri.UriSchemeHttps ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue
            };

            if (webproxy != null)
            {
                binding.UseDefaultWebProxy = false;
                binding.ProxyAddress = new Uri(webproxy.Address);
                binding.BypassProxyOnLocal = webproxy.BypassProxyOnLocal;
            }

            Binding channelBinding = binding;
            if (contentTypeMapper != null)
            {
                binding.ContentTypeMapper = contentTypeMapper;
                var elements = binding.CreateBindingElements();
                var web = elements.Find<WebMessageEncodingBindingElement>();
                elements[elements.IndexOf(web)] = new RawReplyEncodingElement(web);
                channelBinding = new CustomBinding(elements);
            }

            var factory = new ChannelFactory<T>(channelBinding, new EndpointAddress(address));
            factory.Endpoint.Behaviors.Add(new WebHttpBehavior());
            (behaviors ?? new List<IEndpointBehavior> { new RcmClientJsonBehavior() }).ForEach(factory.Endpoint.Behaviors.Add);
            factory.Endpoint.Behaviors.Add(new HeaderBehavior(this));
            this.Logger.LogVerbose(CallInfo.Site(), "Channel {0} to '{1}'.", typeof(T).Name, address);
            return factory.CreateChannel();
        }

        private static X509Certificate2 FindCertificate(string thumbprint)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)
                    .OfType<X509Certificate2>()
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Moves the headers that InvokeService put on the call's operation context onto the
        /// message, then adds the creds' own headers.
        /// </summary>
        private class HeaderBehavior : IEndpointBehavior, IClientMessageInspector
        {
            private readonly ClientLibCreds creds;

            public HeaderBehavior(ClientLibCreds creds) => this.creds = creds;

            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                object callHeaders = null;
                OperationContext.Current?.OutgoingMessageProperties.TryGetValue(HttpRequestMessageProperty.Name, out callHeaders);
                object onMessage;
                if (!request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out onMessage))
                {
                    request.Properties.Add(HttpRequestMessageProperty.Name, onMessage = new HttpRequestMessageProperty());
                }

                var headers = ((HttpRequestMessageProperty)onMessage).Headers;
                var fromCall = (callHeaders as HttpRequestMessageProperty)?.Headers;
                foreach (var name in fromCall?.AllKeys.Where(n => headers[n] == null) ?? Enumerable.Empty<string>())
                {
                    headers[name] = fromCall[name];
                }

                this.creds.AddCustomHeaders(request);
                return null;
            }

            /// <summary>
            /// A reply whose status is no success fails the call: with the RcmError of its body as
            /// RcmException, else as a protocol error.
            /// </summary>
            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
                object response;
                reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out response);
                var status = (response as HttpResponseMessageProperty)?.StatusCode ?? HttpStatusCode.OK;
                if ((int)status / 100 == 2)
                {
                    return;
                }

                RcmException error = reply.IsEmpty ? null : RcmClientHelper.ToRcmException(RcmClientJsonBehavior.ReadJson(reply), status);
                if (error == null)
                {
                    throw new ProtocolException($"The service answered {(int)status} {status}.");
                }

                throw error;
            }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
                clientRuntime.MessageInspectors.Add(this);
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
            }

            public void Validate(ServiceEndpoint endpoint)
            {
            }
        }
    }
}
