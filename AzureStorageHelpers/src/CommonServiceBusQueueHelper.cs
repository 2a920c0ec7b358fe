namespace AzureStorageHelpers
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Transactions;
    using LoggerInterface;
    using Microsoft.ServiceBus.Messaging;
    using Polly;
    using static ServiceBusUtilities;

    /// <summary>
    /// A wrapper around the ServiceBus <see cref="QueueClient"/>
    /// </summary>
    /// <remarks>
    /// Please note that this class is <i>NOT</i> thread-safe.
    /// Callers must appropriately lock this object with fine-grained synchronization primitives.
    /// </remarks>
    public abstract class CommonServiceBusQueueHelper
    {
        private MessagingFactory messagingFactory;

        internal CommonServiceBusQueueHelper(string connectionString, bool usePeekLockMode, bool useAmqp, Policy retryPolicy = null)
        {
            if (useAmqp)
            {
                // Added on every call, so the connection string passed in must not already contain
                // a transport type.
                connectionString += ";TransportType=Amqp";
            }

            ReceiveMode = usePeekLockMode ? ReceiveMode.PeekLock : ReceiveMode.ReceiveAndDelete;
            // The client creates its own factory, and that factory is captured so Close can shut
            // it down.
            QueueClient = QueueClient.CreateFromConnectionString(connectionString, ReceiveMode);
            messagingFactory = QueueClient.MessagingFactory;
            RetryPolicy = retryPolicy ?? ServiceBusConstants.DefaultServiceBusRetryPolicy;
        }

        internal CommonServiceBusQueueHelper(string connectionString, string queueName, bool usePeekLockMode, bool useAmqp, Policy retryPolicy = null)
        {
            if (useAmqp)
            {
                connectionString += ";TransportType=Amqp";
            }

            ReceiveMode = usePeekLockMode ? ReceiveMode.PeekLock : ReceiveMode.ReceiveAndDelete;
            // A dedicated factory is created here, so closing this helper never touches a factory
            // used by another helper.
            messagingFactory = MessagingFactory.CreateFromConnectionString(connectionString);
            QueueClient = messagingFactory.CreateQueueClient(queueName, ReceiveMode);
            RetryPolicy = retryPolicy ?? ServiceBusConstants.DefaultServiceBusRetryPolicy;
        }

        /// <summary>
        /// Gets the default server side wait time for any blocking operations.
        /// </summary>
        /// <value> TimeSpan of 10 seconds. </value>
        public TimeSpan DefaultServerWaitTime
        {
            get
            {
                return TimeSpan.FromSeconds(10);
            }
        }

        protected QueueClient QueueClient { get; set; }

        protected ReceiveMode ReceiveMode { get; set; }

        /// <summary>
        /// This protected property allows an inheriting class to provide a different policy than that defined in <see cref="ServiceBusConstants.DefaultServiceBusRetryPolicy"/>
        /// </summary>
        protected Policy RetryPolicy { get; set; }

        /// <summary>
        /// Gets the dead letter queue for a given queue name.
        /// </summary>
        /// <param name="queueName"> Name of the queue. </param>
        /// <returns> Returns the Formatted Dead letter queue name. </returns>
        public static string FormatDeadLetterPath(string queueName)
        {
            return QueueClient.FormatDeadLetterPath(queueName);
        }

        /// <summary>
        /// This method discards the serviceBusMessagingFactory used.
        /// </summary>
        /// <seealso cref="MessagingFactory.Close()"/>
        public void Close()
        {
            this.messagingFactory.Close();
        }

        /// <summary>
        /// Checks if the queue is empty.
        /// </summary>
        /// <returns><value>True</value> if messages have been completely dequeued.</returns>
        public virtual bool IsQueueEmpty()
        {
            // Peek returns null only when no message is visible; messages that are locked or
            // scheduled may not be seen.
            return Invoke(
                () => this.QueueClient.Peek(0) == null,
                CallInfo.Site().MethodName);
        }

        /// <summary>
        /// Sends the provided <see cref="AzureServiceBusMessage"/> object.
        /// </summary>
        /// <param name="msg">Message to be sent.</param>
        /// <exception cref="MessageSizeExceededException">Thrown when the message size exceeds 256 kilobytes (KB).</exception>
        /// <exception cref="ServerBusyException">Thrown when the service is too busy to process the request.</exception>
        /// <exception cref="MessagingException">Thrown when an unrecoverable failure occurred.</exception>
        public void Send(AzureServiceBusMessage msg, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Each attempt under the retry policy re-runs the body-consumed check, so a retry
            // after a consumed body sends a fresh clone.
            this.RetryPolicy.Execute(
                (ctx, cToken) =>
                {
                    Invoke(
                        () =>
                        {
                            // A brokered message body can be read only once; after a failed send
                            // the body is consumed, so retries send a clone instead.
                            if (msg.Message.IsBodyConsumed)
                            {
                                using (var clonedMessage = msg.Message.Clone())
                                {
                                    this.QueueClient.Send(clonedMessage);
                                }
                            }
                            else
                            {
                                this.QueueClient.Send(msg.Message);
                            }
                        },
                        operationName: CallInfo.Site().MethodName);
                },
                new Context("Send"),
                cancellationToken);
        }

        /// <summary>
        /// Sends a new serialized message on the queue with the parameters provided.
        /// </summary>
        /// <param name="content">The serialized string content of the message.</param>
        /// <param name="sessionId">Session ID of the message.</param>
        /// <param name="messageId">The unique identification of the new message.</param>
        /// <param name="properties">Application defined <see cref="BrokeredMessage.Properties"/></param>
        /// <param name="cancellationToken">Token to observe for cancellation requests.</param>
        /// <exception cref="MessageSizeExceededException">Thrown when the message size exceeds 256 kilobytes (KB).</exception>
        /// <exception cref="ServerBusyException">Thrown when the service is too busy to process the request.</exception>
        /// <exception cref="MessagingException">Thrown when an unrecoverable failure occurred.</exception>
        public void Send(string content, string sessionId = null, string messageId = null, IDictionary<string, object> properties = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Disposed after the send completes, so the message cannot be reused by the caller.
            using (var msg = new AzureServiceBusMessage(content))
            {
                // Null arguments keep the values the message already generated for itself.
                msg.Id = messageId ?? msg.Id;
                msg.SessionId = sessionId ?? msg.SessionId;
                if (properties != null)
                {
                    // Replaces the whole property set rather than merging into it.
                    msg.Properties = properties;
                }

                this.Send(msg, cancellationToken);
            }
        }

        /// <summary>
        /// Releases a lock on a <see cref="AzureServiceBusMessage"/>, and then resends it immediately.
        /// The message Id is also changed to avoid scenario whereby losing in-flight messages are caught by duplicate detection.
        /// </summary>
        /// <param name="message"><see cref="AzureServiceBusMessage"/> to be resent.</param>
        /// <param name="initialVisibilityDelay">Optional parameter that specifies the delay for which the message must not appear.</param>
        /// <param name="cancellationToken">Observes when a shutdown or cancellation is requested.</param>
        public void Resend(AzureServiceBusMessage message, TimeSpan? initialVisibilityDelay = default(TimeSpan?), CancellationToken cancellationToken = default(CancellationToken))
        {
            var clonedMessage = message.Clone();
            // A fresh id stops duplicate detection from dropping the resend as a copy of the
            // completed original.
            clonedMessage.Id = Guid.NewGuid().ToString();
            if (initialVisibilityDelay != null)
            {
                // Only whole-second precision is kept through TotalSeconds, so the delay is taken
                // relative to the current UTC time.
                clonedMessage.ScheduledEnqueueTime = DateTime.UtcNow.AddSeconds(initialVisibilityDelay.Value.TotalSeconds);
            }

            // Completing the original and sending the clone share one transaction, so neither
            // takes effect unless scope.Complete runs.
            using (var scope = new TransactionScope())
            {
                try
                {
                    message.Complete(); // Immediately removes the message from service bus queue.
                    this.Send(clonedMessage, cancellationToken);
                    scope.Complete();
                }
                finally
                {
                    clonedMessage.Dispose();
                    // Disposing without Complete rolls back the transaction, which leaves the
                    // original message on the queue.
                    scope.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends the provided <see cref="AzureServiceBusMessage"/> object.
        /// </summary>
        /// <param name="msg">Message to be sent.</param>
        /// <exception cref="MessageSizeExceededException">Thrown when the message size exceeds 256 kilobytes (KB).</exception>
        /// <exception cref="ServerBusyException">Thrown when the service is too busy to process the request.</exception>
        /// <exception cref="MessagingException">Thrown when an unrecoverable failure occurred.</exception>
        public Task SendAsync(AzureServiceBusMessage msg, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The synchronous policy waits for each send on a pool thread, so a send that fails
            // in its task is retried like a failed Send.
            return Task.Run(() => this.RetryPolicy.Execute(
                (ctx, cToken) =>
                {
                    InvokeAsync(
                        async () =>
                        {
                            if (msg.Message.IsBodyConsumed)
                            {
                                using (var clonedMessage = msg.Message.Clone())
                                {
                                    await this.QueueClient.SendAsync(clonedMessage);
                                }
                            }
                            else
                            {
                                await this.QueueClient.SendAsync(msg.Message);
                            }
                        },
                        operationName: CallInfo.Site().MethodName).GetAwaiter().GetResult();
                },
                new Context("SendAsync"),
                cancellationToken));
        }

        /// <summary>
        /// Sends a new serialized message on the queue with the parameters provided.
        /// </summary>
        /// <param name="content">The serialized string content of the message.</param>
        /// <param name="sessionId">Session ID of the message.</param>
        /// <param name="messageId">The unique identification of the new message.</param>
        /// <param name="properties">Application defined <see cref="BrokeredMessage.Properties"/></param>
        /// <param name="cancellationToken">Token to observe for cancellation requests.</param>
        /// <exception cref="MessageSizeExceededException">Thrown when the message size exceeds 256 kilobytes (KB).</exception>
        /// <exception cref="ServerBusyException">Thrown when the service is too busy to process the request.</exception>
        /// <exception cref="MessagingException">Thrown when an unrecoverable failure occurred.</exception>
        public async Task SendAsync(string content, string sessionId = null, string messageId = null, IDictionary<string, object> properties = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var msg = new AzureServiceBusMessage(content))
            {
                msg.Id = messageId ?? msg.Id;
                msg.SessionId = sessionId ?? msg.SessionId;
                if (properties != null)
                {
                    msg.Properties = properties;
                }

                await this.SendAsync(msg, cancellationToken);
            }
        }
    }
}
