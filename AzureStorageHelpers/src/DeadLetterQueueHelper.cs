/*
 * Reads messages from a Service Bus dead-letter path through one MessagingFactory and one
 * MessageReceiver, both created in the constructor and kept until Dispose. Receive and
 * ReceiveBatch run the receiver call inside ServiceBusUtilities.Invoke, wrap each BrokeredMessage
 * in an AzureServiceBusMessage, and dispose any BrokeredMessage that was not handed to a wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LoggerInterface;
using Microsoft.ServiceBus.Messaging;

namespace AzureStorageHelpers
{
    public class DeadLetterQueueHelper : IDisposable
    {
        private MessageReceiver messageReceiver;
        private MessagingFactory messagingFactory;
        private readonly TimeSpan defaultServerWaitTime = TimeSpan.FromSeconds(10);

        public DeadLetterQueueHelper(string connectionString, string deadLetterPath, bool usePeekLockMode, bool useAmqp)
        {
            // AMQP is chosen by appending a TransportType setting to the connection string; with
            // false the string is used as given.
            if (useAmqp) { connectionString += ";TransportType=Amqp"; }

            var factory = this.messagingFactory = MessagingFactory.CreateFromConnectionString(connectionString);
            // PeekLock leaves received messages locked on the broker, while ReceiveAndDelete
            // removes them as they are received.
            var receiveMode = usePeekLockMode ? ReceiveMode.PeekLock : ReceiveMode.ReceiveAndDelete;
            this.messageReceiver = factory.CreateMessageReceiver(deadLetterPath, receiveMode);
        }

        public AzureServiceBusMessage Receive(TimeSpan? serverWaitTime = null)
        {
            BrokeredMessage message = null;
            var waitTime = serverWaitTime ?? this.defaultServerWaitTime;
            try
            {
                return ServiceBusUtilities.Invoke(() => 
                {
                    // The receiver returns null when nothing arrives within waitTime, and this
                    // method then returns null as well.
                    message = this.messageReceiver.Receive(waitTime);
                    if (message != null)
                    {
                        var messageBackup = new AzureServiceBusMessage(message);
                        message = null; // To avoid disposal in finally.
                        return messageBackup;
                    }

                    return null;
                },
                    CallInfo.Site().MethodName);
            }
            finally
            {
                // Still non-null here only if building the wrapper threw, so the unwrapped message
                // is disposed before the exception leaves.
                message?.Dispose();
            }
        }

        public List<AzureServiceBusMessage> ReceiveBatch(int messageCount, TimeSpan? serverWaitTime = null)
        {
            var messages = new List<AzureServiceBusMessage>();
            var waitTime = serverWaitTime ?? this.defaultServerWaitTime;
            IEnumerable<BrokeredMessage> brokeredMessages = null;
            try
            {
                ServiceBusUtilities.Invoke(
                    () =>
                    {
                        brokeredMessages = this.messageReceiver.ReceiveBatch(messageCount, waitTime);
                        if (brokeredMessages != null)
                        {
                            // If a wrapper constructor throws part way, brokeredMessages stays set
                            // and the finally block disposes every message in the batch.
                            messages = brokeredMessages.Select(msg => { return new AzureServiceBusMessage(msg); }).ToList();
                            brokeredMessages = null; // To avoid disposal in finally.
                        }

                        return;
                    },
                    CallInfo.Site().MethodName);
            }
            finally
            {
                if (brokeredMessages != null)
                {
                    foreach (var message in brokeredMessages)
                    {
                        message.Dispose();
                    }
                }
            }

            // The list starts empty, so the result is an empty list rather than null when nothing
            // is received.
            return messages;
        }

        public void Dispose()
        {
            // The receiver is closed before the factory that created it.
            this.messageReceiver?.Close();
            this.messagingFactory?.Close();
        }
    }
}
