using System;
using System.Collections.Generic;
using System.Linq;
using LoggerInterface;
using Microsoft.ServiceBus.Messaging;
using static AzureStorageHelpers.AzureStorageHelperLibrary;
using Polly;
using System.Threading;
using System.Threading.Tasks;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Helper class to make sending and receiving messages on Azure Service Bus queues easy
    /// </summary>
    public class ServiceBusQueueHelper : CommonServiceBusQueueHelper
    {
        #region
        /// <summary>
        /// Both constructors forward every argument unchanged to the base helper, which owns the
        /// queue client, the retry policy and the default server wait time used below.
        /// </summary>
        public ServiceBusQueueHelper(string connectionString, bool usePeekLockMode = true, bool useAmqp = false, Policy retryPolicy = null) : base(connectionString, usePeekLockMode, useAmqp, retryPolicy) { }

        public ServiceBusQueueHelper(string connectionString, string queueName, bool usePeekLockMode = true, bool useAmqp = false, Policy retryPolicy = null) : base(connectionString, queueName, usePeekLockMode, useAmqp, retryPolicy) { }
        #endregion

        /// <summary>
        /// Sends a one-off message to the queue.  For sessioned queues, sessionId is required.
        /// </summary>
        /// <param name="content">Message content</param>
        /// <param name="sessionId">Session ID</param>
        /// <param name="messageId">Message ID (for tracking)</param>
        /// <param name="properties">Custom properties to add to the message</param>
        public void Send(string content
            , string sessionId = null
            , string messageId = null,
            IDictionary<string, object> properties = null)
        {
            // Passes CancellationToken.None, so the send cannot be cancelled from this overload.
            Send(content, sessionId, messageId, properties, CancellationToken.None);
        }

        /// <summary>
        /// Sends a one-off message to the queue.  For sessioned queues, sessionId is required.
        /// </summary>
        /// <param name="content">Message content</param>
        /// <param name="sessionId">Session ID</param>
        /// <param name="messageId">Message ID (for tracking)</param>
        /// <param name="properties">Custom properties to add to the message</param>
        /// <returns>Task</returns>
        public Task SendAsync(string content
            , string sessionId = null
            , string messageId = null,
            Dictionary<string, object> properties = null)
        {
            // The cast selects the IDictionary overload on the base class; without it the call
            // could bind back to this method and recurse.
            return SendAsync(content, sessionId, messageId, (IDictionary<string, object>)properties, CancellationToken.None);
        }

        /// <summary>
        /// Non-Batching way to receive a message from a non-sessioned queue
        /// </summary>
        /// <param name="serverWaitTime">Time span setting for storage to hold a connection in seconds (cannot be less than 000:00:01) </param>
        /// <returns>Null if serverWaitTime has been reached, or an AzureServiceBusMessage</returns>
        public AzureServiceBusMessage Receive(TimeSpan? serverWaitTime = null)
        {
            BrokeredMessage message = null;
            // A null wait time falls back to the base class default rather than blocking
            // indefinitely.
            var waitTime = serverWaitTime ?? DefaultServerWaitTime;

            try
            {
                return ServiceBusUtilities.Invoke<AzureServiceBusMessage>(() =>
                                {
                                    // The assignment is kept outside the lambda's scope so the
                                    // finally block can dispose a message received before the wrap
                                    // failed.
                                    message = QueueClient.Receive(waitTime);

                                    if (message != null)
                                    {
                                        var msg = new AzureServiceBusMessage(message);
                                        // Clearing the local hands ownership to the wrapper; the
                                        // finally block then disposes only a message whose wrap
                                        // threw.
                                        message = null;    // to avoid being disposed if no exception thrown
                                        return msg;
                                    }
                                    // Null means the wait time ran out with nothing on the queue.
                                    return null;
                                }, CallInfo.Site().MethodName);
            }
            finally
            {
                message?.Dispose();
            }
        }

        /// <summary>
        /// Batching way to receive messages from a server
        /// </summary>
        /// <param name="messageCount">How many messages to process</param>
        /// <param name="serverWaitTime">Time span setting for storage to hold a connection in seconds (cannot be less than 000:00:01) </param>
        /// <returns>Empty list if serverWaitTime has been reached, and possibly less messages if no messages are left to process</returns>
        public async Task<List<AzureServiceBusMessage>> ReceiveBatchAsync(int messageCount, TimeSpan? serverWaitTime = null)
        {
            var messages = new List<AzureServiceBusMessage>();
            var waitTime = serverWaitTime ?? DefaultServerWaitTime;
            // Declared outside the try so the finally block can see any batch left unwrapped after
            // an exception.
            IEnumerable<BrokeredMessage> brokeredMessages = null;

            try
            {
                await ServiceBusUtilities.InvokeAsync(async () =>
                {
                    brokeredMessages = await QueueClient.ReceiveBatchAsync(messageCount, waitTime);

                    if (brokeredMessages != null)
                    {
                        // ToList forces every wrapper to be built now, before the local is
                        // cleared; a lazy Select would leave nothing to dispose on failure.
                        messages = brokeredMessages.Select((msg) => new AzureServiceBusMessage(msg)).ToList();
                        brokeredMessages = null;     // to avoid being disposed if no exception thrown
                    }
                    return;
                }, CallInfo.Site().MethodName);
            }
            finally
            {
                // A non-null batch here means the wrapping did not finish, so each raw message is
                // disposed rather than leaked.
                if (brokeredMessages != null)
                {
                    foreach (var msg in brokeredMessages) { msg.Dispose(); }
                }
            }

            // Empty, not null, when the wait time ran out or the receive returned null.
            return messages;
        }

        /// <summary>
        /// Batching way to receive messages from a queue
        /// </summary>
        /// <param name="messageCount">How many messages to process</param>
        /// <param name="serverWaitTime">Time span setting for storage to hold a connection in seconds (cannot be less than 000:00:01) </param>
        /// <returns>List of AzureServiceBusMessage</returns>
        public List<AzureServiceBusMessage> ReceiveBatch(int messageCount, TimeSpan? serverWaitTime = null)
        {
            var messages = new List<AzureServiceBusMessage>();
            var waitTime = serverWaitTime ?? DefaultServerWaitTime;
            IEnumerable<BrokeredMessage> brokeredMessages = null;

            try
            {
                ServiceBusUtilities.Invoke(() =>
                {
                    brokeredMessages = QueueClient.ReceiveBatch(messageCount, waitTime);

                    if (brokeredMessages != null)
                    {
                        messages = brokeredMessages.Select((msg) => new AzureServiceBusMessage(msg)).ToList();
                        brokeredMessages = null;     // to avoid being disposed if no exception thrown
                    }
                    return;
                }, CallInfo.Site().MethodName);
            }
            finally
            {
                if (brokeredMessages != null)
                {
                    foreach (var msg in brokeredMessages) { msg.Dispose(); }
                }
            }

            return messages;
        }

        /// <summary>
        /// Non-Sessioned way of adding a callback method to be processed as messages are sent to a queue (Non-Blocking)
        /// No callbacks wait completion. Too much callback request would throw error, a locked message couldn't be renewed, or finished completion.
        /// </summary>
        /// <param name="callback">A delegate to handle one message at a time</param>
        public void OnMessage(Action<AzureServiceBusMessage> callback)
        {
            // Uses the library's default message options; each raw message is wrapped before the
            // callback sees it, and callback exceptions go to the message pump.
            QueueClient.OnMessage(brokeredMessage => {

                callback(new AzureServiceBusMessage(brokeredMessage));
            });
        }

        /// <summary>
        /// Non-Sessioned way of adding a callback method to be processed as messages are sent to a queue (Non-Blocking)
        /// No callbacks wait completion. Too much callback request would throw error, a locked message couldn't be renewed, or finished completion.
        /// </summary>
        /// <param name="callback">A delegate to handle one message at a time</param>
        /// <param name="maxConcurrentCalls">A number of calls at a time allowed</param>
        /// <param name="autoRenewTimeout">How long to automatically renew a message</param>
        /// <param name="autoComplete">Indicator that automatically marks a message as Complete after processing</param>
        /// <param name="exceptionReceivedInfoHandler">An action to optionally apply to exception message and action names</param>
        public void OnMessage(Action<AzureServiceBusMessage> callback, int maxConcurrentCalls, TimeSpan autoRenewTimeout, bool autoComplete = false, Action<Exception, string> exceptionReceivedInfoHandler = null)
        {
            var options = new OnMessageOptions
            {
                AutoComplete = autoComplete,
                AutoRenewTimeout = autoRenewTimeout,
                MaxConcurrentCalls = maxConcurrentCalls
            };

            if (exceptionReceivedInfoHandler != null)
            {
                // Only subscribes when a handler is given, passing just the exception and the
                // action name from the event args.
                options.ExceptionReceived += (sender, args) => { exceptionReceivedInfoHandler(args.Exception, args.Action); };
            }

            QueueClient.OnMessage(brokeredMessage => {

                callback(new AzureServiceBusMessage(brokeredMessage));
            }, options);
        }
    }
}
