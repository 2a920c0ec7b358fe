using System;
using LoggerInterface;
using Microsoft.ServiceBus.Messaging;
using static AzureStorageHelpers.AzureStorageHelperLibrary;
using Polly;
using System.Threading;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Helps interact with Service Bus for topic and subscription metadata operations
    /// </summary>
    public class ServiceBusTopicHelper
    {
        private MessagingFactory messagingFactory;
        private TopicClient topicClient;
        private Policy retryPolicy;

        /// <summary>
        /// Constructor to create and initialize the service bus topic connection
        /// </summary>
        public ServiceBusTopicHelper(string connectionString, string topicName, bool useAmqp = false, Policy retryPolicy = null, bool useUniqueMessagingFactory = false)
        {
            // Appended to the connection string as-is, so it should not already carry a
            // TransportType setting.
            if (useAmqp)
            {
                connectionString += ";TransportType=Amqp";      // TransportType values are "Amqp" (or) "Tcp"
            }

            // Creating a new messaging factory that's dedicated for this topic client
            // This enables us to use up this topic client on specific threads to listen for messages,
            // and use another dedicated topic client for sending messages.
            // Thread handling now more efficient and no congestion of queue/delays
            if (useUniqueMessagingFactory)
            {
                // A dedicated factory is owned only by this helper, so Close below shuts down only
                // this topic's connection.
                this.messagingFactory = MessagingFactory.CreateFromConnectionString(connectionString);
                this.topicClient = this.messagingFactory.CreateTopicClient(topicName);
            }
            else
            {
                this.topicClient = TopicClient.CreateFromConnectionString(connectionString, topicName);
                // Keeps the factory of a client built from the connection string so that Close can
                // shut it down as well.
                this.messagingFactory = topicClient.MessagingFactory;
            }

            // A null policy falls back to the shared default Service Bus retry policy.
            this.retryPolicy = retryPolicy ?? ServiceBusConstants.DefaultServiceBusRetryPolicy;
        }

        /// <summary>
        /// Sends a one-off message to the topic.  For sessioned subscriptions, sessionId is required.
        /// </summary>
        /// <param name="content">Message content</param>
        /// <param name="sessionId">Session ID</param>
        /// <param name="messageId">Message ID (for tracking)</param>
        /// <param name="properties">Custom properties to add to the message</param>
        /// <param name="cancellationToken">Cancellation token passed by any long running external process to decide when to cancel the retry</param>
        public void Send(string content
            , string sessionId = null
            , string messageId = null
            , System.Collections.Generic.IDictionary<string, object> properties = null
            , CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var msg = new AzureServiceBusMessage(content))
            {
                // A null id or session id keeps whatever the new message already has instead of
                // overwriting it.
                msg.Id = messageId ?? msg.Id;
                msg.SessionId = sessionId ?? msg.SessionId;

                if (properties != null)
                {
                    // Replaces the message's property collection with the caller's dictionary
                    // rather than merging into it.
                    msg.Properties = properties;
                }

                // The message is disposed when the using block ends, after this send and all of
                // its retries have finished.
                Send(msg, cancellationToken);
            }
        }

        /// <summary>
        /// Sends a one-off message to the topic, using a retry policy to attempt retries on transient errors
        /// </summary>
        /// <param name="msg">Message</param>
        /// <param name="cancellationToken">Cancellation token passed by any long running external process to decide when to cancel the retry</param>
        public void Send(AzureServiceBusMessage msg, CancellationToken cancellationToken = default(CancellationToken))
        {
            retryPolicy.Execute(
                (ctx, cToken) =>
                {
                    ServiceBusUtilities.Invoke(() =>
                    {
                        // A message whose body has already been sent cannot be sent again, so on a
                        // retry a clone is sent and disposed, and the original stays reusable.
                        if (msg.Message.IsBodyConsumed)
                        {
                            using (var clonedMessage = msg.Message.Clone())
                            {
                                topicClient.Send(clonedMessage);
                            }
                        }
                        else
                        {
                            topicClient.Send(msg.Message);
                        }
                    }, CallInfo.Site().MethodName);
                },
                new Context($"{nameof(Send)}"),
                cancellationToken);
        }

        /// <summary>
        /// Peeks a message from the topic
        /// </summary>
        /// <param name="cancellationToken">Cancellation token passed by any long running external process to decide when to cancel the retry</param>
        /// <returns>Peeked message or null if no messages found</returns>
        public AzureServiceBusMessage Peek(CancellationToken cancellationToken = default(CancellationToken))
        {
            return retryPolicy.Execute(
                (ctx, cToken) =>
                {
                    return ServiceBusUtilities.Invoke(() =>
                    {
                        var brokeredMessage = topicClient.Peek();
                        AzureServiceBusMessage queueMessage = null;
                        if (brokeredMessage != null)
                        {
                            queueMessage = new AzureServiceBusMessage(brokeredMessage);
                            // Clearing the local mirrors the receive methods; the wrapper now owns
                            // the peeked message.
                            brokeredMessage = null;     // to avoid being disposed if no exception thrown
                        }
                        return queueMessage;
                    }, CallInfo.Site().MethodName);
                },
                new Context($"{nameof(Peek)}"),
                cancellationToken);
        }

        /// <summary>
        /// Peeks a message from the topic beginning with a specific sequence number
        /// </summary>
        /// <param name="fromSequenceNumber">Sequence number to begin the message search from</param>
        /// <param name="cancellationToken">Cancellation token passed by any long running external process to decide when to cancel the retry</param>
        /// <returns>Peeked message or null if no messages found</returns>
        public AzureServiceBusMessage Peek(long fromSequenceNumber, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Like Peek, but starts searching at the given sequence number instead of the client's
            // current peek position.
            return retryPolicy.Execute(
                (ctx, cToken) =>
                {
                    return ServiceBusUtilities.Invoke(() =>
                    {
                        var brokeredMessage = topicClient.Peek(fromSequenceNumber);
                        AzureServiceBusMessage queueMessage = null;
                        if (brokeredMessage != null)
                        {
                            queueMessage = new AzureServiceBusMessage(brokeredMessage);
                            brokeredMessage = null;     // to avoid being disposed if no exception thrown
                        }
                        return queueMessage;
                    }, CallInfo.Site().MethodName);
                },
                new Context($"{nameof(Peek)}"),
                cancellationToken);
        }

        /// <summary>
        /// Schedule a message to appear on Service Bus at a later time.
        /// </summary>
        /// <param name="msg">Message to schedule</param>
        /// <param name="delayInterval">Offset from DateTime.UtcNow if you wish to delay your message</param>
        /// <param name="cancellationToken">Cancellation token passed by any long running external process to decide when to cancel the retry</param>
        /// <returns>Sequence number used as a handle to cancel if needed</returns>
        public long ScheduleMessage(AzureServiceBusMessage msg, TimeSpan delayInterval, CancellationToken cancellationToken = default(CancellationToken))
        {
            return retryPolicy.Execute(
                (ctx, cToken) =>
                {
                    return ServiceBusUtilities.Invoke(() =>
                    {
                        // A clone is needed if the body was already consumed, for example by an
                        // earlier attempt, since a consumed message cannot be scheduled again.
                        if (msg.Message.IsBodyConsumed)
                        {
                            using (var clonedMessage = msg.Message.Clone())
                            {
                                // The time is taken as UTC at each attempt, so a retried schedule
                                // lands that much later. For example, a 10-minute delay retried
                                // after 30 seconds is due 10m30s after the first try.
                                return topicClient.ScheduleMessageAsync(clonedMessage, new DateTimeOffset(DateTime.UtcNow.Add(delayInterval))).GetAwaiter().GetResult();
                            }
                        }
                        else
                        {
                            return topicClient.ScheduleMessageAsync(msg.Message, new DateTimeOffset(DateTime.UtcNow.Add(delayInterval))).GetAwaiter().GetResult();
                        }

                    }, CallInfo.Site().MethodName);
                },
                new Context($"{nameof(ScheduleMessage)}"),
                cancellationToken);
        }

        /// <summary>
        /// Cancel a message that was sent to be scheduled
        /// </summary>
        /// <param name="handle">Sequential message number associated with the cancellation</param>
        /// <param name="cancellationToken">Cancellation token passed by any long running external process to decide when to cancel the retry</param>
        /// <returns>Returns true/false if the cancel operation was a success or not, in case if it was already cancelled</returns>
        public bool CancelScheduledMessage(long handle, CancellationToken cancellationToken = default(CancellationToken))
        {
            return retryPolicy.Execute(
                (ctx, cToken) =>
                {
                    return ServiceBusUtilities.Invoke(() =>
                    {
                        try
                        {
                            // Blocks on the async call so the retry policy and Invoke wrapper can
                            // see its exceptions synchronously.
                            topicClient.CancelScheduledMessageAsync(handle).GetAwaiter().GetResult();
                            return true;
                        }
                        catch (InvalidOperationException exc) when (exc.Message.Contains(ServiceBusConstants.AlreadyCancelledException))
                        {
                            // we have a way of detecting already-cancelled messages, in case they tried
                            // to cancel it before it was sent to schedule.  these scenarios do not need 
                            // retries, the error is correct and we can ignore it.
                            Trace.LogWarning(CallInfo.Site(), $"Ignoring message already being cancelled exception when " +
                                $"canceling message with sequence number '{handle}' on topic " +
                                $"'{topicClient.Path}'. Exception details:\n{exc}");

                            return false;
                        }
                        catch (MessageNotFoundException exc)
                        {
                            // we have a way of detecting already-cancelled messages, in case they tried
                            // to cancel it before it was sent to schedule.  these scenarios do not need 
                            // retries, the error is correct and we can ignore it.
                            Trace.LogWarning(CallInfo.Site(), $"Ignoring message not found exception when canceling message " +
                                $"with sequence number '{handle}' on topic " +
                                $"'{topicClient.Path}'. Exception details:\n{exc}");

                            // A missing sequence number is also returned as false with a warning,
                            // so it is never retried.
                            return false;
                        }

                    }, CallInfo.Site().MethodName);
                },
                new Context($"{nameof(CancelScheduledMessage)}"),
                cancellationToken);
        }

        /// <summary>
        /// Closes this service bus connection
        /// </summary>
        public void Close()
        {
            // Closes the whole factory; when it came from TopicClient.CreateFromConnectionString,
            // this also closes that client.
            this.messagingFactory.Close();
        }
    }
}
