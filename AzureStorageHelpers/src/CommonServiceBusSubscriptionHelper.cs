namespace AzureStorageHelpers
{
    using System;
    using LoggerInterface;
    using Microsoft.ServiceBus.Messaging;
    using Polly;
    using static ServiceBusUtilities;

    /// <summary>
    /// A wrapper around the ServiceBus <see cref="SubscriptionClient"/>
    /// </summary>
    /// <remarks>
    /// Please note that this class is <i>NOT</i> thread-safe.
    /// Callers must appropriately lock this object with fine-grained synchronization primitives.
    /// </remarks>
    public abstract class CommonServiceBusSubscriptionHelper
    {
        private MessagingFactory messagingFactory;

        internal CommonServiceBusSubscriptionHelper(
            string connectionString,
            string topicName,
            string subscriptionName,
            bool usePeekLockMode,
            bool useAmqp,
            Policy retryPolicy = null,
            bool useUniqueMessagingFactory = false)
        {
            if (useAmqp)
            {
                // Appended without checking, so the connection string must not already name a
                // transport type.
                connectionString += ";TransportType=Amqp";
            }

            // This mode is passed straight to the client; unlike the queue helper it is not stored
            // on the instance.
            ReceiveMode recvMode = usePeekLockMode ? ReceiveMode.PeekLock : ReceiveMode.ReceiveAndDelete;

            // A unique factory keeps this subscription off the connection shared by clients
            // created from the same connection string.
            if (useUniqueMessagingFactory)
            {
                this.messagingFactory = MessagingFactory.CreateFromConnectionString(connectionString);
                this.SubClient = this.messagingFactory.CreateSubscriptionClient(topicName, subscriptionName, recvMode);
            }
            else
            {
                // Here the factory belongs to the client, and Close shuts it down along with the
                // client.
                this.SubClient = SubscriptionClient.CreateFromConnectionString(connectionString, topicName, subscriptionName, recvMode);
                this.messagingFactory = this.SubClient.MessagingFactory;
            }

            this.RetryPolicy = retryPolicy ?? ServiceBusConstants.DefaultServiceBusRetryPolicy;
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

        protected SubscriptionClient SubClient { get; set; }

        /// <summary>
        /// This protected property allows an inheriting class to provide a different policy than that defined in <see cref="ServiceBusConstants.DefaultServiceBusRetryPolicy"/>
        /// </summary>
        protected Policy RetryPolicy { get; set; }

        /// <summary>
        /// Gets the dead letter queue for a given queue name.
        /// </summary>
        /// <param name="topicPath"> Name of the Service Bus Topic. </param>
        /// <param name="subscriptionName"> Name of the Service Bus Topic. </param>
        /// <returns> Returns the Formatted Dead letter queue name. </returns>
        public static string FormatDeadLetterPath(string topicPath, string subscriptionName)
        {
            return SubscriptionClient.FormatDeadLetterPath(topicPath, subscriptionName);
        }

        /// <summary>
        /// This method discards the messagingFactory used.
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
        public virtual bool IsSubscriptionEmpty()
        {
            // A null peek means no visible message; locked or deferred messages may not be
            // counted.
            return Invoke(
                () => this.SubClient.Peek(0) == null,
                CallInfo.Site().MethodName);
        }
    }
}
