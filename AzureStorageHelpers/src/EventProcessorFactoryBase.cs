using System;
using System.Collections.Concurrent;
using Microsoft.ServiceBus.Messaging;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Base class for all event processor factories.
    /// </summary>
    public abstract class EventProcessorFactoryBase : IEventProcessorFactory
    {
        /// <summary>
        /// Keyed by partition ID, so there is at most one live processor per partition; a repeated
        /// request returns the existing one.
        /// </summary>
        private readonly ConcurrentDictionary<string, EventProcessorBase> eventProcessors =
            new ConcurrentDictionary<string, EventProcessorBase>();
        /// <summary>
        /// Closed processors are queued here and nothing shown ever removes them.
        /// </summary>
        private readonly ConcurrentQueue<EventProcessorBase> closedProcessors = new ConcurrentQueue<EventProcessorBase>();

        /// <summary>
        /// Creates an event processing instance.
        /// </summary>
        /// <returns>The created event processor instance.</returns>
        public abstract EventProcessorBase CreateEventProcessorInternal();

        /// <summary>
        /// Number of active processors in this factory.
        /// </summary>
        public int ActiveEventProcessorCount => this.eventProcessors.Count;

        /// <summary>
        /// Creates an event processing instance.
        /// </summary>
        /// <param name="context">The context for the event processor.</param>
        /// <returns>The created event processor instance.</returns>
        public IEventProcessor CreateEventProcessor(PartitionContext context)
        {
            return this.eventProcessors.GetOrAdd(
                context.Lease.PartitionId,
                unused =>
                {
                    // GetOrAdd may call this factory more than once under contention, so an extra
                    // processor can be built and then discarded, with its handler still attached.
                    var processor = this.CreateEventProcessorInternal();
                    processor.ProcessorClosed += this.OnProcessorClosed;
                    return processor;
                });
        }

        private void OnProcessorClosed(object sender, EventArgs eventArgs)
        {
            var eventProcessor = sender as EventProcessorBase;
            if (eventProcessor != null)
            {
                // Removes the entry by partition ID, so after a reopen the new processor with the
                // same ID could be the one removed.
                if (this.eventProcessors.TryRemove(eventProcessor.PartitionId, out eventProcessor))
                {
                    this.closedProcessors.Enqueue(eventProcessor);
                }
            }
        }
    }
}
