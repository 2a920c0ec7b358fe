using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;

namespace RcmClientLib
{
    /// <summary>
    /// Bodies in JSON.NET form: the body parameter goes out as JSON, and the reply (raw when
    /// RcmRawContentTypeMapper is on the binding, else JSON) is read back as JSON. Address, URI
    /// parameters and HTTP method still come from the web behavior's own formatter.
    /// </summary>
    public class RcmClientJsonBehavior : IEndpointBehavior
    {
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            foreach (var operation in clientRuntime.Operations)
            {
                operation.Formatter = new JsonFormatter(operation.Formatter, endpoint.Contract.Operations.Find(operation.Name));
            }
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

        /// <summary>
        /// The reply body as JSON text: raw when the mapper called it raw, else JSON.
        /// </summary>
        internal static string ReadJson(Message message)
        {
            object format;
            message.Properties.TryGetValue(WebBodyFormatMessageProperty.Name, out format);
            using (var reader = message.GetReaderAtBodyContents())
            {
                byte[] json = (format as WebBodyFormatMessageProperty)?.Format == WebContentFormat.Raw
                    ? reader.ReadElementContentAsBase64()
                    : ToJson(reader);
                return Encoding.UTF8.GetString(json);
            }
        }

        /// <summary>
        /// JSON text back from the JSON-to-XML mapping that the web encoder reads JSON into.
        /// </summary>
        private static byte[] ToJson(XmlDictionaryReader reader)
        {
            var json = new MemoryStream();
            using (var writer = JsonReaderWriterFactory.CreateJsonWriter(json))
            {
                writer.WriteNode(reader, false);
            }

            return json.ToArray();
        }

        private class JsonFormatter : IClientMessageFormatter
        {
            private readonly IClientMessageFormatter webFormatter;

            private readonly Type returnType;

            private readonly bool isGet;

            /// <summary>
            /// The first parameter that the URI template does not name, or -1.
            /// </summary>
            private readonly int bodyIndex;

            public JsonFormatter(IClientMessageFormatter webFormatter, OperationDescription operation)
            {
                this.webFormatter = webFormatter;
                this.returnType = operation.SyncMethod.ReturnType;
                this.isGet = operation.Behaviors.Find<WebGetAttribute>() != null;
                string template = (operation.Behaviors.Find<WebInvokeAttribute>()?.UriTemplate ?? string.Empty).ToLowerInvariant();
                this.bodyIndex = this.isGet ? -1 : operation.Messages[0].Body.Parts
                    .Select(part => part.Name.ToLowerInvariant())
                    .ToList()
                    .FindIndex(name => !template.Contains("{" + name + "}"));
            }

            public Message SerializeRequest(MessageVersion messageVersion, object[] parameters)
            {
                object body = this.bodyIndex < 0 ? null : parameters[this.bodyIndex];
                Message addressed = this.webFormatter.SerializeRequest(
                    messageVersion,
                    parameters.Select((value, index) => index == this.bodyIndex ? null : value).ToArray());
                if (this.isGet)
                {
                    return addressed;
                }

                Message request = Message.CreateMessage(
                    messageVersion,
                    addressed.Headers.Action,
                    new JsonBody(this.bodyIndex < 0 ? null : JsonConvert.SerializeObject(body)));
                request.Headers.CopyHeadersFrom(addressed);
                request.Properties.CopyProperties(addressed.Properties);
                request.Properties[WebBodyFormatMessageProperty.Name] = new WebBodyFormatMessageProperty(WebContentFormat.Json);
                return request;
            }

            public object DeserializeReply(Message message, object[] parameters)
            {
                if (this.returnType == typeof(void) || message.IsEmpty)
                {
                    return null;
                }

                return JsonConvert.DeserializeObject(ReadJson(message), this.returnType);
            }
        }

        /// <summary>
        /// JSON text written through the JSON-to-XML mapping that the web encoder writes as JSON;
        /// null writes an empty body.
        /// </summary>
        private class JsonBody : BodyWriter
        {
            private readonly byte[] json;

            public JsonBody(string json)
                : base(true)
            {
                this.json = json == null ? null : Encoding.UTF8.GetBytes(json);
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                if (this.json == null)
                {
                    return;
                }

                using (var reader = JsonReaderWriterFactory.CreateJsonReader(this.json, XmlDictionaryReaderQuotas.Max))
                {
                    writer.WriteNode(reader, false);
                }
            }
        }
    }
}
