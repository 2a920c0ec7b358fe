/*
 * Event Hub processor that passes each valid event on to a Service Bus queue through QueueHelper,
 * which EventForwarderFactory assigns to every instance it creates.
 */
using System.Collections.Generic;
using System.Threading;
using static AzureStorageHelpers.AzureStorageHelperLibrary;
using LoggerInterface;

namespace AzureStorageHelpers
{
    public class EventForwarder : EventProcessorBase
    {
        public ServiceBusQueueHelper QueueHelper { get; set; }

        public override void HandleMessage(string payload, string publisherId, IDictionary<string, object> properties, CancellationToken cancellationToken)
        {
            if (!IsMessageValid(payload, publisherId, properties, cancellationToken))
            {
                Trace.LogWarning(CallInfo.Site(), "Dropping message from {0} with payload '{1}' as it failed validation checks.", publisherId, payload);
                return;
            }

            Trace.LogInfo(CallInfo.Site(), "Forwarding message from {0} to service bus queue. Payload is {1}.", publisherId, payload);
            // MessageOffset is present here because ProcessMessageInternal adds it before calling
            // HandleMessage.
            this.QueueHelper.Send(payload, publisherId, (string)properties[MessageOffset], properties);
        }

        /// <summary>
        /// Override point for filtering: the base accepts every message, and a false result makes
        /// HandleMessage log a warning and drop it.
        /// </summary>
        public virtual bool IsMessageValid(string payload, string publisherId, IDictionary<string, object> properties, CancellationToken cancellationToken)
        {
            return true;
        }
    }
}
