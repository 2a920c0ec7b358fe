namespace AzureStorageHelpers
{
    /// <summary>
    /// Builds one TEventForwarderType per partition, and all of them share the same topic helper.
    /// </summary>
    public class EventTopicForwarderFactory<TEventForwarderType> : EventProcessorFactoryBase
        where TEventForwarderType : EventTopicForwarder, new()
    {
        public EventTopicForwarderFactory(ServiceBusTopicHelper topicHelper)
        {
            this.TopicHelper = topicHelper;
        }

        /// <summary>
        /// The helper that we use to forward messages to the topic.
        /// </summary>
        protected ServiceBusTopicHelper TopicHelper { get; set; }

        /// <summary>
        /// Creates an event processing instance.
        /// </summary>
        /// <returns>The created event processor instance.</returns>
        public override EventProcessorBase CreateEventProcessorInternal()
        {
            var processor = new TEventForwarderType();
            // Set right after construction because the new() constraint allows only a
            // parameterless constructor.
            processor.TopicHelper = this.TopicHelper;
            return processor;
        }
    }
}
