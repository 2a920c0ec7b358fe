using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.ServiceBus.Messaging;

namespace AzureStorageHelpers
{
    /// <summary>
    ///     Represents a high level representation of an Azure service bus message.
    /// </summary>
    public class AzureServiceBusMessage : IDisposable
    {
        private readonly string            messageContent;
        private readonly Lazy<string>      content;
        private          bool              disposed;

        /// <summary>
        ///     Creates a new instance of <see cref="AzureServiceBusMessage"/>.
        /// </summary>
        /// <param name="messageContent">The message content.</param>
        public AzureServiceBusMessage(string messageContent)
        {
            // The text is stored as UTF-8 bytes and marked text/plain, so the lazy reader in the
            // other constructor reads it back as a stream. A null messageContent throws from
            // GetBytes.
            Message = new BrokeredMessage(new MemoryStream(Encoding.UTF8.GetBytes(messageContent))) { ContentType = "text/plain" };
            Size = Message.Size;
            this.messageContent = messageContent;
        }

        /// <summary>
        ///     Creates a new instance of <see cref="AzureServiceBusMessage"/>.
        /// </summary>
        /// <param name="message">The service bus client message.</param>
        internal AzureServiceBusMessage(BrokeredMessage message)
        {
            Message        = message;
            // These values are copied once when the message is received and are not refreshed
            // afterwards. For messages built from text they keep their default values, such as a
            // SequenceNumber of 0.
            Size           = message.Size;
            InsertionTime  = message.EnqueuedTimeUtc;
            ExpirationTime = message.ExpiresAtUtc;

            // This goes through the pass-through setter, so it writes the same value back to the
            // inner message.
            ScheduledEnqueueTime = message.ScheduledEnqueueTimeUtc;
            SequenceNumber       = message.SequenceNumber;
            DeliveryCount        = message.DeliveryCount;

            // The body is read once and cached, so repeated or concurrent calls to Content,
            // ToString or Clone all see the same string. ExecutionAndPublication lets only one
            // thread run the read.
            content = new Lazy<string>(delegate
            {
                // Messages marked text/plain, as the public constructor creates them, carry raw
                // bytes and are read as a stream. Any other content type is read as a serialized
                // string.
                if (Message.ContentType != null && Message.ContentType.Equals("text/plain", StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream messageContent = Message.GetBody<Stream>())
                    {
                        // A missing body stream yields an empty string rather than null.
                        if (messageContent != null)
                        {
                            using (var reader = new StreamReader(messageContent))
                            {
                                return reader.ReadToEnd();
                            }
                        }
                        return string.Empty;
                    }
                }
                return Message.GetBody<string>();
            }, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        /// <summary>
        ///     Gets the enqueued time.
        /// </summary>
        public DateTime InsertionTime { get; }
        /// <summary>
        ///     Gets the expiration time.
        /// </summary>
        public DateTime ExpirationTime { get; }
        /// <summary>
        ///     Gets the message sequnce number.
        /// </summary>
        public long SequenceNumber { get; }
        /// <summary>
        ///     Gets the delivery count.
        /// </summary>
        public int DeliveryCount { get; }
        /// <summary>
        ///     Gets the size of a message.
        /// </summary>
        public long Size { get; }

        /// <summary>
        ///     Gets the message content.
        /// </summary>
        public string Content
        {
            // A message built from text keeps that text and has no lazy reader, while a received
            // message has a null messageContent and reads its body through the lazy reader. Text
            // that is null or only whitespace is returned as is when no lazy reader exists.
            get { return !string.IsNullOrWhiteSpace(messageContent) || content == null ? messageContent : content.Value; }
        }

        /// <summary>
        ///     Gets the state.
        /// </summary>
        public string State
        {
            get { return Message.State.ToString(); }
        }
        /// <summary>
        ///     Gets the lock until utc time.
        /// </summary>
        public DateTime LockedUntilUtc
        {
            get { return Message.LockedUntilUtc; }
        }
        /// <summary>
        ///     Get or sets the a value that represents the date and time, in coordinated universal time (UTC), to enqueue the message.
        /// </summary>
        public DateTime ScheduledEnqueueTime
        {
            get { return Message.ScheduledEnqueueTimeUtc; }
            set { Message.ScheduledEnqueueTimeUtc = value; }
        }

        /// <summary>
        ///     Get or sets the message id.
        /// </summary>
        public string Id
        {
            get { return Message.MessageId; }
            set
            {
                // Null is ignored, so assigning null keeps the previous value. Clone relies on
                // this when the source has no value set.
                if (value != null)
                    Message.MessageId = value;
            }
        }
        /// <summary>
        ///     Get or sets the replyo address.
        /// </summary>
        public string ReplyTo
        {
            get { return Message.ReplyTo; }
            set { Message.ReplyTo = value; }
        }
        /// <summary>
        ///     Get or sets the session id of the reply address.
        /// </summary>
        public string ReplyToSessionId
        {
            get { return Message.ReplyToSessionId; }
            set
            {
                if (value != null)
                    Message.ReplyToSessionId = value;
            }
        }
        /// <summary>
        ///     Get or sets the message session id.
        /// </summary>
        public string SessionId
        {
            get { return Message.SessionId; }
            set
            {
                if (value != null)
                    Message.SessionId = value;
            }
        }
        /// <summary>
        ///     Get or sets the message properties.
        /// </summary>
        public IDictionary<string, object> Properties
        {
            get { return Message.Properties; }
            set
            {
                // Entries are added to the existing properties, not swapped in. A key that is
                // already present makes Add throw.
                if (value != null)
                {
                    foreach (var property in value)
                        Message.Properties.Add(property);
                }
            }
        }
        /// <summary>
        ///     Get or sets the time before the message is canceled.
        /// </summary>
        public TimeSpan TimeToLive
        {
            get { return Message.TimeToLive; }
            set { Message.TimeToLive = value; }
        }

        /// <summary>
        ///     Gets the inner message object.
        /// </summary>
        internal BrokeredMessage Message { get; }

        /// <summary>
        ///     Returnes the a string that represents the message.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("Id                       : " + Id);
            builder.AppendLine("SessionId                : " + SessionId);
            builder.AppendLine("InsertionTime            : " + InsertionTime.ToString());
            builder.AppendLine("ScheduledEnqueueTimeUtc  : " + ScheduledEnqueueTime.ToString());
            builder.AppendLine("ExpirationTime           : " + ExpirationTime.ToString());
            builder.AppendLine("SequenceNumber           : " + SequenceNumber.ToString());
            builder.AppendLine("DeliveryCount            : " + DeliveryCount.ToString());
            builder.AppendLine("Size                     : " + Size.ToString());
            builder.AppendLine("ContentType              : " + Message.ContentType);
            // Reading Content here triggers the one-time body read on received messages.
            builder.AppendLine("Content                  : " + Content);
            builder.AppendLine("Properties:");
            foreach (var property in Properties)
            {
                builder.AppendLine(string.Format("Key - '{0}', Value - '{1}'", property.Key, property.Value));
            }

            return builder.ToString();
        }
        /// <summary>
        ///     Completes the current message.
        /// </summary>
        public void Complete()
        {
            // Transient failures are mapped to AzureStorageTransientErrorException so callers can
            // tell retryable errors from the rest. Exceptions other than MessagingException pass
            // through unchanged.
            try
            {
                Message.Complete();
            }
            catch (MessagingException me)
            {
                if (me.IsTransient)
                    throw new AzureStorageTransientErrorException(me);
                throw new AzureMessagingException(me);
            }
        }
        /// <summary>
        ///     Abandonds the current message
        /// </summary>
        public void Abandon()
        {
            try
            {
                Message.Abandon();
            }
            catch (MessagingException me)
            {
                if (me.IsTransient)
                    throw new AzureStorageTransientErrorException(me);
                throw new AzureMessagingException(me);
            }
        }
        /// <summary>
        ///     Renew the current message.
        /// </summary>
        public void Renew()
        {
            try
            {
                // This moves LockedUntilUtc forward, which that property reads live. The copied
                // metadata fields stay as they were.
                Message.RenewLock();
            }
            catch (MessagingException me)
            {
                if (me.IsTransient)
                    throw new AzureStorageTransientErrorException(me);
                throw new AzureMessagingException(me);
            }
        }
        /// <summary>
        ///     Dead letter the current message.
        /// </summary>
        public void DeadLetter()
        {
            try
            {
                Message.DeadLetter();
            }
            catch (MessagingException me)
            {
                if (me.IsTransient)
                    throw new AzureStorageTransientErrorException(me);
                throw new AzureMessagingException(me);
            }
        }
        /// <summary>
        ///     Dead letter the current message.
        /// </summary>
        /// <param name="reason">The reason to dead-letter the message.</param>
        /// <param name="errorDescription">The description of why the message should be dead-lettered.</param>
        public void DeadLetter(string reason, string errorDescription)
        {
            try
            {
                Message.DeadLetter(reason, errorDescription);
            }
            catch (MessagingException me)
            {
                if (me.IsTransient)
                    throw new AzureStorageTransientErrorException(me);
                throw new AzureMessagingException(me);
            }
        }
        /// <summary>
        ///     Clone the current message to create a new <see cref="AzureServiceBusMessage"/>.
        /// </summary>
        /// <returns>A new <see cref="AzureServiceBusMessage"/> that is cloned from the current message.</returns>
        public AzureServiceBusMessage Clone()
        {
            // The clone is always a new text/plain message built from Content. This forces the
            // body of a received message to be read and does not carry over its original content
            // type. Property entries are copied, but their values are the same objects.
            return new AzureServiceBusMessage(Content)
            {
                Id = Id,
                TimeToLive = TimeToLive,
                SessionId = SessionId,
                Properties = Properties,
                ReplyTo = ReplyTo,
                ReplyToSessionId = ReplyToSessionId,
                ScheduledEnqueueTime = ScheduledEnqueueTime,
                Message = { PartitionKey = Message.PartitionKey, ViaPartitionKey = Message.ViaPartitionKey }
            };
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <inheritdoc cref="IDisposable"/>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            // The inner message is disposed only on an explicit Dispose call. Repeated calls do
            // nothing after the first.
            if (disposing)
                Message.Dispose();
            disposed = true;
        }
    }
}
