using Polly;
using System;
using System.Threading.Tasks;
using Microsoft.ServiceBus.Messaging;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Helper class to make sending and receiving messages on Azure Service Bus sessioned queues easy
    /// </summary>
    public class ServiceBusSessionedQueueHelper : CommonServiceBusQueueHelper
    {
        #region
        /// <summary>
        /// Both constructors forward unchanged to the base helper, which supplies the queue client,
        /// retry policy and default wait time.
        /// </summary>
        public ServiceBusSessionedQueueHelper(string connectionString, bool usePeekLockMode = true, bool useAmqp = false, Policy retryPolicy = null) : base(connectionString, usePeekLockMode, useAmqp, retryPolicy) { }

        public ServiceBusSessionedQueueHelper(string connectionString, string queueName, bool usePeekLockMode = true, bool useAmqp = false, Policy retryPolicy = null) : base(connectionString, queueName, usePeekLockMode, useAmqp, retryPolicy) { }
        #endregion

        /// <summary>
        /// Maintains a sessions channel for sending and receiving multiple sessioned messages
        /// </summary>
        /// <param name="sessionId">Session to grab messages from</param>
        /// <param name="serverWaitTime">Time span setting for storage to hold a connection in milliseconds (cannot be less than 000:00:01) </param>
        /// <returns>AzureServiceBusSession</returns>
        public async Task<AzureServiceBusSession> StartSessionAsync(string sessionId = null, TimeSpan? serverWaitTime = null)
        {
            AzureServiceBusSession session = null;
            var waitTime = serverWaitTime ?? DefaultServerWaitTime;

            await ServiceBusUtilities.InvokeAsync(async () =>
            {
                try
                {
                    // A null session id accepts whichever session is next available; a given id
                    // waits for that session only.
                    if (sessionId == null)
                    {
                        var ssn = await QueueClient.AcceptMessageSessionAsync(waitTime);
                        // Each session wrapper shares this helper's retry policy.
                        session = new AzureServiceBusSession(ssn, RetryPolicy);
                    }
                    else
                    {
                        var ssn = await QueueClient.AcceptMessageSessionAsync(sessionId, waitTime);
                        session = new AzureServiceBusSession(ssn, RetryPolicy);
                    }
                }
                catch (TimeoutException)
                {
                    // A timeout means no session became available within the wait time; it is
                    // turned into a null result instead of an exception.
                    session = null;
                }
            }, LoggerInterface.CallInfo.Site().MethodName);

            // Null when no session was accepted within the wait time.
            return session;
        }

        /// <summary>
        /// Maintains a sessions channel for sending and receiving multiple sessioned messages
        /// </summary>
        /// <param name="sessionId">Session to grab messages from</param>
        /// <param name="serverWaitTime">Time span setting for storage to hold a connection in milliseconds (cannot be less than 000:00:01) </param>
        /// <returns>AzureServiceBusSession</returns>
        public AzureServiceBusSession StartSession(string sessionId = null, TimeSpan? serverWaitTime = null)
        {
            AzureServiceBusSession session = null;
            var waitTime = serverWaitTime ?? DefaultServerWaitTime;

            // Same rules as StartSessionAsync: a null id takes any session, and a timeout yields
            // null.
            ServiceBusUtilities.Invoke(() => {
                try
                {
                    if (sessionId == null)
                    {
                        session = new AzureServiceBusSession(QueueClient.AcceptMessageSession(waitTime), RetryPolicy);
                    }
                    else
                    {
                        session = new AzureServiceBusSession(QueueClient.AcceptMessageSession(sessionId, waitTime), RetryPolicy);
                    }
                }
                catch (TimeoutException)
                {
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
            QueueClient.RegisterSessionHandler(messageHandlerType);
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
            // A null wait time falls back to the base class default.
            var waitTime = messageWaitTimeout ?? DefaultServerWaitTime;
            var handlerOptions = new SessionHandlerOptions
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

            QueueClient.RegisterSessionHandler(messageHandlerType, handlerOptions);
        }

        /// <summary>
        /// Check to see if the queue is empty
        /// </summary>
        /// <returns>True if queue is empty</returns>
        public override bool IsQueueEmpty()
        {
            // Treats the queue as empty when no session can be accepted within the default wait
            // time, so this call can block that long. A session that is accepted is disposed at
            // once by the using block.
            using (var session = StartSession())
            {
                return session == null;
            }
        }
    }
}
