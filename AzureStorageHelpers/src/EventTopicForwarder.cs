/*
 * Event Hub processor that republishes each valid event to a Service Bus topic through
 * TopicHelper, which EventTopicForwarderFactory assigns to every instance it creates; subclasses
 * can reject events or choose the session.
 */
using System.Collections.Generic;
using System.Threading;
using static AzureStorageHelpers.AzureStorageHelperLibrary;
using LoggerInterface;

namespace AzureStorageHelpers
{
    public class EventTopicForwarder : EventProcessorBase
    {
        public ServiceBusTopicHelper TopicHelper { get; set; }

        public override void HandleMessage(string payload, string publisherId, IDictionary<string, object> properties, CancellationToken cancellationToken)
        {
            if (!IsMessageValid(payload, publisherId, properties, cancellationToken))
            {
                Trace.LogWarning(CallInfo.Site(), "Dropping message from {0} with payload '{1}' as it failed validation checks.", publisherId, payload);
                return;
            }

            Trace.LogInfo(CallInfo.Site(), "Forwarding message from {0} to service bus topic. Payload is {1}.", publisherId, payload);
            // The using block disposes the outgoing message once Send returns or throws.
            using (var msg = new AzureServiceBusMessage(payload))
            {
                msg.SessionId = this.GetSessionId(payload, publisherId, properties);
                // The Event Hub offset becomes the message id.
                msg.Id = (string)properties[MessageOffset];
                // Every entry is copied, including the four metadata keys that EventProcessorBase
                // adds.
                foreach (var property in properties)
                {
                    msg.Properties.Add(property.Key, property.Value);
                }
                // Sent with a default token, so cancelling the partition's token does not reach
                // this send.
                this.TopicHelper.Send(msg, default(CancellationToken));
            }
        }

        public virtual string GetSessionId(string payload, string publisherId, IDictionary<string, object> properties)
        {
            // By default all events from one publisher share a session, and a null publisher gives
            // a null session id.
            return publisherId;
        }

        public virtual bool IsMessageValid(string payload, string publisherId, IDictionary<string, object> properties, CancellationToken cancellationToken)
        {
            return true;
        }
    }
}
