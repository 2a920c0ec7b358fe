namespace AzureStorageHelpers {
    using System;
    using Microsoft.ServiceBus.Messaging;

    /// <summary>
    /// Represents an abstract class that can be implemented by users to provide handlers when a message is received from service bus session.
    /// </summary>
    public abstract class AzureServiceBusMessageSessionHandler : IMessageSessionHandler {
        /// <summary>
        /// Adapts the Service Bus callback interface so implementers only see the wrapper types,
        /// never MessageSession or BrokeredMessage.
        /// </summary>
        public void OnCloseSession(MessageSession session) {
            this.OnCloseAzureServiceBusSession(new AzureServiceBusSession(session));
        }

        public void OnMessage(MessageSession session, BrokeredMessage message) {
            // A new wrapper is created per callback; each message wrapper takes the
            // BrokeredMessage it is given.
            this.OnAzureServiceBusMessage(
                new AzureServiceBusSession(session),
                new AzureServiceBusMessage(message));
        }

        public void OnSessionLost(Exception exception) {
            this.OnAzureServiceBusSessionLost(exception);
        }

        public abstract void OnCloseAzureServiceBusSession(AzureServiceBusSession session);

        public abstract void OnAzureServiceBusMessage(AzureServiceBusSession session, AzureServiceBusMessage message);

        public abstract void OnAzureServiceBusSessionLost(Exception exception);
    }
}
