namespace AzureStorageHelpers
{
    /// <summary>
    /// Builds one TEventForwarderType per partition, and all of them share the same queue helper.
    /// </summary>
    public class EventForwarderFactory<TEventForwarderType> : EventProcessorFactoryBase
        where TEventForwarderType : EventForwarder, new()
    {
        public EventForwarderFactory(ServiceBusQueueHelper queueHelper)
        {
            this.QueueHelper = queueHelper;
        }

        /// <summary>
        /// The helper that we use to forward messages to the queue.
        /// </summary>
        protected ServiceBusQueueHelper QueueHelper { get; set; }

        /// <summary>
        /// Creates an event processing instance.
        /// </summary>
        /// <returns>The created event processor instance.</returns>
        public override EventProcessorBase CreateEventProcessorInternal()
        {
            var processor = new TEventForwarderType();
            // Set right after construction because the new() constraint allows only a
            // parameterless constructor.
            processor.QueueHelper = this.QueueHelper;
            return processor;
        }
    }
}
