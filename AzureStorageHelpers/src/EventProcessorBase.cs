/*
 * Implements the Event Hub IEventProcessor lifecycle for one partition lease and hands each event
 * to the abstract HandleMessage as a UTF-8 string, a publisher id and a property bag. OpenAsync
 * records the partition and creates a fresh cancellation source, CloseAsync cancels it and raises
 * ProcessorClosed, and ProcessEventsAsync, which needs OpenAsync to have run, retries a failing
 * event with a pause and checkpoints the last finished event at most once per CheckpointInterval.
 * The one cancellation source is shared by the retry loop, the retry delay and HandleMessage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static AzureStorageHelpers.AzureStorageHelperLibrary;
using LoggerInterface;
using Microsoft.ServiceBus.Messaging;

namespace AzureStorageHelpers
{
    public abstract class EventProcessorBase : IEventProcessor
    {
        /// <summary>
        /// Keys that ProcessMessageInternal writes into every property bag; they replace any
        /// application property of the same name.
        /// </summary>
        public const string OriginalEnqueuedTime = "EventHubOriginalEnqueuedTimeUtc";
        public const string MessagePartition = "EventHubMessagePartition";
        public const string MessageOffset = "EventHubMessageOffset";
        public const string MessageSequenceNumber = "EventHubMessageSequenceNumber";

        private const string PublisherKey = "Publisher";
        /// <summary>
        /// Compared with a post-incremented counter, so an event gets up to five attempts, four of
        /// them retries, before it is dropped.
        /// </summary>
        private const int MessageProcessingRetryLimit = 3;
        private static readonly TimeSpan CheckpointInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan MessageProcessingRetryInterval = TimeSpan.FromSeconds(5);
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Last event that finished processing but is not yet checkpointed; it carries over between
        /// ProcessEventsAsync calls until a checkpoint is taken.
        /// </summary>
        private EventData checkpointMessage;

        public event EventHandler ProcessorClosed;

        public string PartitionId
        {
            get;
            private set;
        }

        protected DateTime LastCheckpointTime { get; private set; }

        public Task OpenAsync(PartitionContext context)
        {
            Trace.LogInfo(CallInfo.Site(), "Processor initializing for partition with ID '{0}' and owner: '{1}'.", context.Lease.PartitionId, context.Lease.Owner ?? string.Empty);
            // Stored so the factory can remove this instance from its per-partition map when
            // ProcessorClosed fires.
            this.PartitionId = context.Lease.PartitionId;

            // Each new instance of EventProcessor starts a new cancellation token source. This is done so that we can cancel all threads
            // before this instance is replaced by another one (by EventProcessorHost).
            if (this.cancellationTokenSource != null)
            {
                // The factory can hand back an instance it still holds for the partition, so a
                // source left from an earlier lease is disposed rather than reused.
                this.cancellationTokenSource.Dispose();
                this.cancellationTokenSource = null;
            }

            // MinValue makes IsCheckpointRequired true for the first batch after opening, so the
            // first finished event is checkpointed at once.
            this.LastCheckpointTime = DateTime.MinValue;
            this.cancellationTokenSource = new CancellationTokenSource();
            return Task.Delay(0);
        }

        public Task CloseAsync(PartitionContext context, CloseReason reason)
        {
            Trace.LogInfo(
                CallInfo.Site(),
                "Processor stopping for partition with ID '{0}' and owner: '{1}'." +
                "Reason for stopping is '{2}'.",
                context.Lease.PartitionId,
                context.Lease.Owner ?? string.Empty,
                reason);

            this.cancellationTokenSource.Cancel();

            if (this.ProcessorClosed != null)
            {
                // EventProcessorFactoryBase subscribes here and moves this processor out of its
                // active map.
                this.ProcessorClosed(this, EventArgs.Empty);
            }

            return Task.Delay(0);
        }

        public Task ProcessEventsAsync(PartitionContext context, IEnumerable<EventData> messages)
        {
            foreach (var message in messages)
            {
                // Counts failures for the current event only and restarts at zero for each event
                // in the batch.
                var tryNumber = 0U;
                while (!this.cancellationTokenSource.IsCancellationRequested)
                {
                    try
                    {
                        this.ProcessMessageInternal(context, message);
                        break;
                    }
                    catch (Exception ex)
                    {
                        Trace.LogException(CallInfo.Site(), ex, "Unable to process the message.");
                        // Failures one to four see 0 to 3, none greater than 3, and retry; the
                        // fifth sees 4 and the event is dropped.
                        if (tryNumber++ > MessageProcessingRetryLimit)
                        {
                            Trace.LogError(
                                CallInfo.Site(),
                                "Dropping message in partition '{0}' (owner '{1}'). Message details: offset '{2}', " + "sequence number '{3}'.",
                                context.Lease.PartitionId,
                                context.Lease.Owner,
                                message.Offset,
                                message.SequenceNumber);
                            // After a drop the code still reaches the checkpoint assignment below,
                            // so the dropped event can be checkpointed past and is not delivered
                            // again.
                            break;
                        }

                        Trace.LogError(
                            CallInfo.Site(),
                            "Retrying message in partition '{0}' (owner '{1}') in " + "{2} seconds. " + "Message details: offset '{3}', " + "sequence number '{4}'.",
                            context.Lease.PartitionId,
                            context.Lease.Owner,
                            MessageProcessingRetryInterval.TotalSeconds,
                            message.Offset,
                            message.SequenceNumber);
                        // Blocks this thread for the interval; passing the token lets a close end
                        // the wait early.
                        Task.Delay(EventProcessorBase.MessageProcessingRetryInterval, this.cancellationTokenSource.Token).Wait();
                    }
                }

                if (this.cancellationTokenSource.IsCancellationRequested)
                {
                    Trace.LogWarning(CallInfo.Site(), "Processed message after session was closed. Bailing out from this session without checkpointing - new session will end up picking up this message and process it again.");
                    // Leaving before the assignment keeps this event out of checkpointMessage, and
                    // the cancelled state also blocks the checkpoint below.
                    break;
                }

                this.checkpointMessage = message;
            }

            // We got through to end without any issue, check and checkpoint if needed.
            if (this.checkpointMessage != null && !this.cancellationTokenSource.IsCancellationRequested && this.IsCheckpointRequired())
            {
                Trace.LogInfo(CallInfo.Site(), "Checkpointing partition '{0}' (owner '{1}') to message at offset '{2}' and sequence number " + "'{3}'.", context.Lease.PartitionId, context.Lease.Owner, this.checkpointMessage.Offset, this.checkpointMessage.SequenceNumber);

                // Waits synchronously so LastCheckpointTime is updated and checkpointMessage
                // cleared only after the checkpoint call completes.
                context.CheckpointAsync(this.checkpointMessage).Wait();
                this.LastCheckpointTime = DateTime.UtcNow;
                this.checkpointMessage = null;
            }

            return Task.Delay(0);
        }

        public abstract void HandleMessage(string payload, string publisherId, IDictionary<string, object> properties, CancellationToken cancellationToken);

        protected virtual bool IsCheckpointRequired()
        {
            // Example: after a checkpoint at time T, batches ending before T plus five minutes
            // only move checkpointMessage forward, and the first batch ending after that
            // checkpoints it.
            return (this.LastCheckpointTime.Add(CheckpointInterval) < DateTime.UtcNow);
        }

        private void ProcessMessageInternal(PartitionContext context, EventData message)
        {
            // Default to null for publisher
            var publisherId = (string)null;
            // A missing key or a value that is not a string leaves publisherId null.
            if (message.SystemProperties.ContainsKey(PublisherKey))
            {
                publisherId = message.SystemProperties[PublisherKey] as string;
            }

            // We only care about data payload.
            var payload = Encoding.UTF8.GetString(message.GetBytes());
            Trace.LogInfo(
                CallInfo.Site(),
                "Received message '{0}' from publisher '{1}'. Partition details - " + "(Partition '{2}', owner '{3}', offset {4}, sequence " + "number '{5}'.",
                payload,
                publisherId,
                context.Lease.PartitionId,
                context.Lease.Owner,
                message.Offset,
                message.SequenceNumber);

            // Copy the original properties to a new property bag
            var processingProperties = new Dictionary<string, object>();
            // Application properties go into a new dictionary, so HandleMessage can change the bag
            // without touching message.Properties.
            if (message.Properties != null)
            {
                foreach (var kvp in message.Properties)
                {
                    processingProperties.Add(kvp.Key, kvp.Value);
                }
            }

            // Add in the message meta data needed for message processing
            processingProperties[OriginalEnqueuedTime] = message.EnqueuedTimeUtc;
            // Indexer assignment, not Add, so a same-named application property is overwritten
            // instead of causing an exception.
            processingProperties[MessagePartition] = context.Lease.PartitionId;
            // Offset is stored in the form EventData supplies it; both forwarders cast it back to
            // string.
            processingProperties[MessageOffset] = message.Offset;
            processingProperties[MessageSequenceNumber] = message.SequenceNumber;

            // Handle message.
            this.HandleMessage(payload, publisherId, processingProperties, this.cancellationTokenSource.Token);
        }
    }
}
