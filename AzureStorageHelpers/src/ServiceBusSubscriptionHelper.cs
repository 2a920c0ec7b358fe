using LoggerInterface;
using Microsoft.ServiceBus.Messaging;
using Polly;
using System;
using static AzureStorageHelpers.AzureStorageHelperLibrary;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Helper class to make sending and receiving messages on Azure Service Bus subscriptions easy
    /// </summary>
    public class ServiceBusSubscriptionHelper : CommonServiceBusSubscriptionHelper
    {
        #region
        /// <summary>
        /// Forwards every argument unchanged to the base subscription helper.
        /// </summary>
        public ServiceBusSubscriptionHelper(string connectionString, string topicName, string subscriptionName, bool usePeekLockMode = true, bool useAmqp = false, Policy retryPolicy = null, bool useUniqueMessagingFactory = false) :
            base(connectionString, topicName, subscriptionName, usePeekLockMode, useAmqp, retryPolicy, useUniqueMessagingFactory) { }
        #endregion

        /// <summary>
        /// Non-Batching way to receive a message from a non-sessioned subscription
        /// </summary>
        /// <param name="serverWaitTime">Time span setting for storage to hold a connection in milliseconds (cannot be less than 000:00:01) </param>
        /// <returns>Null if serverWaitTime has been reached, or an AzureServiceBusMessage</returns>
        public AzureServiceBusMessage Receive(TimeSpan? serverWaitTime = null)
        {
            BrokeredMessage message = null;

            try
            {
                // A null wait time falls back to the base class default.
                var waitTime = serverWaitTime ?? DefaultServerWaitTime;

                return ServiceBusUtilities.Invoke<AzureServiceBusMessage>(() =>
                                {
                                    // Assigned outside the lambda so the finally block can dispose
                                    // a message received before the wrap failed.
                                    message = SubClient.Receive(waitTime);

                                    if (message != null)
                                    {
                                        var msg = new AzureServiceBusMessage(message);
                                        // Clearing the local hands ownership to the wrapper, so
                                        // the finally block disposes only a message whose wrap
                                        // threw.
                                        message = null;     // to avoid being disposed if no exception thrown
                                        return msg;
                                    }
                                    return null;
                                }, CallInfo.Site().MethodName);
            }
            finally
            {
                // Non-null only if wrapping threw after the receive succeeded.
                message?.Dispose();
            }
        }

        /// <summary>
        /// Non-Sessioned way of adding a callback method to be processed as messages are sent to a queue (Non-Blocking)
        /// No callbacks wait completion. Too much callback request would throw error, a locked message couldn't be renewed, or finished completion.
        /// </summary>
        /// <param name="callback">A delegate to handle one message at a time</param>
        public void OnMessage(Action<AzureServiceBusMessage> callback)
        {
            SubClient.OnMessage(message =>
            {
                callback(new AzureServiceBusMessage(message));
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
        public void OnMessage(Action<AzureServiceBusMessage> callback, int maxConcurrentCalls, TimeSpan autoRenewTimeout, bool autoComplete = false,
            Action<Exception, string> exceptionReceivedInfoHandler = null)

        {
            var options = new OnMessageOptions
            {
                AutoComplete = autoComplete,
                AutoRenewTimeout = autoRenewTimeout,
                MaxConcurrentCalls = maxConcurrentCalls,
            };

            if (exceptionReceivedInfoHandler != null)
            {
                // Only subscribes when a handler is given, passing just the exception and the
                // action name.
                options.ExceptionReceived += (sender, args) => { exceptionReceivedInfoHandler(args.Exception, args.Action); };
            }

            SubClient.OnMessage(brokeredMessage => {

                callback(new AzureServiceBusMessage(brokeredMessage));
            }, options);
        }
    }
}
