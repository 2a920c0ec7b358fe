/*
 * Wraps a web encoding element: its factory builds one Encoder around the web encoder and the
 * element's content type mapper. Each incoming reply is checked against the mapper and is either
 * read by the web encoder or buffered into a raw message. Outgoing messages always go to the web
 * encoder unchanged. ClientLibCreds.CreateChannel puts this element in place of the web one only
 * when a mapper is given.
 */
using RcmContract;
using System;
using System.IO;
using System.ServiceModel.Channels;

namespace ClientLibHelpers
{
    /// <summary>
    /// Web message encoding whose replies that the content type mapper calls raw come as the
    /// &lt;Binary&gt; body that RcmRawContentWriter writes, on every runtime (Mono's own raw reply
    /// message keeps its bytes to itself). Everything else is left to the web encoder.
    /// </summary>
    internal class RawReplyEncodingElement : MessageEncodingBindingElement
    {
        private readonly WebMessageEncodingBindingElement web;

        public RawReplyEncodingElement(WebMessageEncodingBindingElement web)
        {
            this.web = web;
        }

        public override MessageVersion MessageVersion
        {
            get { return this.web.MessageVersion; }
            // The setter writes through to the inner element, so both report the same message
            // version.
            set { this.web.MessageVersion = value; }
        }

        /// <summary>
        /// The inner element is cloned too, so copies of the binding share no settings.
        /// </summary>
        public override BindingElement Clone() => new RawReplyEncodingElement((WebMessageEncodingBindingElement)this.web.Clone());

        public override MessageEncoderFactory CreateMessageEncoderFactory() => new Factory(this.web);

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            // Transport elements further down look for the message encoding element among the
            // binding parameters, and this puts the wrapper there.
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelFactory<TChannel>();
        }

        private class Factory : MessageEncoderFactory
        {
            private readonly Encoder encoder;

            public Factory(WebMessageEncodingBindingElement web)
            {
                // The mapper is read from the web element, which CreateChannel set before it
                // created the binding elements.
                this.encoder = new Encoder(web.CreateMessageEncoderFactory().Encoder, web.ContentTypeMapper);
            }

            public override MessageEncoder Encoder => this.encoder;

            public override MessageVersion MessageVersion => this.encoder.MessageVersion;
        }

        private class Encoder : MessageEncoder
        {
            private readonly MessageEncoder web;

            private readonly WebContentTypeMapper mapper;

            public Encoder(MessageEncoder web, WebContentTypeMapper mapper)
            {
                this.web = web;
                this.mapper = mapper;
            }

            public override string ContentType => this.web.ContentType;

            public override string MediaType => this.web.MediaType;

            public override MessageVersion MessageVersion => this.web.MessageVersion;

            public override bool IsContentTypeSupported(string contentType) => this.web.IsContentTypeSupported(contentType);

            public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
            {
                // The buffered read is handed to the stream overload, so both reads follow the
                // same rule.
                return this.ReadMessage(new MemoryStream(buffer.Array, buffer.Offset, buffer.Count), int.MaxValue, contentType);
            }

            public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
            {
                // A null mapper gives null, which is not Raw, so the web encoder reads the reply.
                if (this.mapper?.GetMessageFormatForContentType(contentType) != WebContentFormat.Raw)
                {
                    return this.web.ReadMessage(stream, maxSizeOfHeaders, contentType);
                }

                var body = new MemoryStream();
                // The whole remaining body is copied into memory before the message is built.
                stream.CopyTo(body);
                var message = Message.CreateMessage(this.MessageVersion, null, new RcmRawContentWriter(body.ToArray()));
                // The message is marked as a raw body, so the reply formatter reads it as raw
                // content.
                message.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Raw));
                return message;
            }

            /// <summary>
            /// Requests are never changed; every write goes to the web encoder.
            /// </summary>
            public override void WriteMessage(Message message, Stream stream) => this.web.WriteMessage(message, stream);

            public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
            {
                return this.web.WriteMessage(message, maxMessageSize, bufferManager, messageOffset);
            }
        }
    }
}
