using Polly;
using System;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Helper class to make sending and receiving messages on Azure Service Bus sessioned subscriptions easy
    /// </summary>
    public class ServiceBusSessionedSubscriptionHelper : CommonServiceBusSubscriptionHelper
    {
        #region
        /// <summary>
        /// Forwards every argument to the base subscription helper, which owns SubClient, the retry
        /// policy and the default wait time.
        /// </summary>
        public ServiceBusSessionedSubscriptionHelper(string connectionString, string topicName, string subscriptionName, bool usePeekLockMode = true, bool useAmqp = false, Policy retryPolicy = null, bool useUniqueMessagingFactory = false) :
            base(connectionString, topicName, subscriptionName, usePeekLockMode, useAmqp, retryPolicy, useUniqueMessagingFactory) { }
        #endregion

        /// <summary>
        /// Maintains a sessions channel for sending and receiving multiple sessioned messages
        /// </summary>
        /// <param name="sessionId">Session to grab messages from</param>
        /// <param name="serverWaitTime">Time span setting for storage to hold a connection in milliseconds (cannot be less than 000:00:001) </param>
        /// <returns>AzureServiceBusSession</returns>
        public AzureServiceBusSession StartSession(string sessionId = null, TimeSpan? serverWaitTime = null)
        {
            AzureServiceBusSession session = null;
            var waitTime = serverWaitTime ?? DefaultServerWaitTime;

            ServiceBusUtilities.Invoke(() => {
                try
                {
                    // A null session id accepts any available session; a given id waits for that
                    // session only.
                    if (sessionId == null)
                    {
                        session = new AzureServiceBusSession(SubClient.AcceptMessageSession(waitTime), RetryPolicy);
                    }
                    else
                    {
                        session = new AzureServiceBusSession(SubClient.AcceptMessageSession(sessionId, waitTime), RetryPolicy);
                    }
                }
                catch (TimeoutException)
                {
                    // A timeout means no session arrived within the wait time and becomes a null
                    // result.
                    session = null;
                }
            }
            , LoggerInterface.CallInfo.Site().MethodName);

            return session;
        }

        /// <summary>
        /// Non-Batching way to schedule a message to be processed (Sessioned)
        /// </summary>
        /// <param name="messageHandlerType">the implementation type name, must implement ISessionMessageHandler</param>
        public void RegisterSessionHandler(Type messageHandlerType)
        {
            SubClient.RegisterSessionHandler(messageHandlerType);
        }

        /// <summary>
        /// Non-Batching way to schedule a message to be processed (Sessioned)
        /// Note: If a handler still chewing on a message when it's locked time is up, 
        /// By default, the session receive timeout is 60 seconds. By default, the lock duration on any received message will be automatically renewed for 5 minutes.
        /// Hence, even if the host locks a message, and all the message handlers are taken, 
        /// and the message could not be taken by any threads in the time wait timeout (default 60 sec), the locked timeout is for 1 minute 
        /// (unlike the Azure Storage timeout of 15 second) essentially meaning the message had never gotten processed, 
        /// and will mark the message un-processable and move it to another queue if the retry count has already exceeded its limit.
        /// </summary>
        /// <param name="messageHandlerType">the implementation type name, must implement ISessionMessageHandler</param>
        /// <param name="maxConcurrentSessions">The maximum number of sessions channels that can run concurrently to process messages.</param>
        /// <param name="autoRenewTimeout">The timespan it takes to automatically renew a lock on a session that had timed out when sending messages.</param>
        /// <param name="autoComplete">A value that indicates whether the session message pump should automatically complete the message after returning from 
        /// user callback. If set to false, the user must call AzureServiceBusSession.CompleteMessage() when using the OnMessage handlers.</param>
        /// <param name="messageWaitTimeout">Specify how long to receive for. It is recommended to use a higher value to avoid busy[polling; 
        /// however, it should not exceed the service bus default timeout of 60 seconds.</param>
        /// <param name="exceptionReceivedInfoHandler">An action to optionally apply to exception message and action names</param>
        public void RegisterSessionHandler(Type messageHandlerType, int maxConcurrentSessions, TimeSpan autoRenewTimeout, bool autoComplete = false,
            TimeSpan? messageWaitTimeout = null, Action<Exception, string> exceptionReceivedInfoHandler = null)
        {
            var waitTime = messageWaitTimeout ?? DefaultServerWaitTime;
            var handlerOptions = new Microsoft.ServiceBus.Messaging.SessionHandlerOptions
            {
                AutoComplete = autoComplete
                , MaxConcurrentSessions = maxConcurrentSessions
                , AutoRenewTimeout = autoRenewTimeout
                , MessageWaitTimeout = waitTime
            };

            if (exceptionReceivedInfoHandler != null)
            {
                // Only subscribes when a handler is given, passing just the exception and the
                // action name.
                handlerOptions.ExceptionReceived += (sender, args) => { exceptionReceivedInfoHandler(args.Exception, args.Action); };
            }

            SubClient.RegisterSessionHandler(messageHandlerType, handlerOptions);
        }


        /// <summary>
        /// Check to see if the subscription is empty
        /// </summary>
        /// <returns>True if subscription is empty</returns>
        public override bool IsSubscriptionEmpty()
        {
            // Empty means no session could be accepted within the default wait time, so this call
            // may block that long. Any accepted session is disposed immediately.
            using (var session = StartSession())
            {
                return session == null;
            }
        }
    }
}
