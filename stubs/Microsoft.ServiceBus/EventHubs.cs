// Stand-in for the event hubs of Microsoft.ServiceBus.Messaging: a sender, the events, and an event processor host that
// hands each partition's events to the caller's IEventProcessor. A hub is the folder <namespace>/<hub> of the file
// store (Store.cs): <partition>.events holds one JSON event a line (the offset is the line number), and
// $checkpoints/<consumer group>/<partition> the offset last checkpointed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.ServiceBus.Messaging
{
    public class EventData
    {
        public EventData(byte[] byteArray) { Body = byteArray; }

        [JsonProperty] internal byte[] Body;
        public IDictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
        public IDictionary<string, object> SystemProperties { get; set; } = new Dictionary<string, object>();
        public DateTime EnqueuedTimeUtc { get; set; }
        [JsonIgnore] public string Offset { get; internal set; }
        [JsonIgnore] public long SequenceNumber { get; internal set; }
        public string PartitionKey { get; set; }
        public byte[] GetBytes() => Body;
    }

    internal static class Hub
    {
        public static EventHubDescription Get(Entity hub) =>
            hub.Kind == "eventhub" ? Entity.Read<EventHubDescription>(hub.File_("eventhub")) : throw new MessagingEntityNotFoundException($"Event hub '{hub.Path}' was not found.");
        public static string Partition(Entity hub, int p) => Path.Combine(hub.Dir, p + ".events");
        public static string Checkpoint(Entity hub, string group, string p) => Path.Combine(hub.Dir, "$checkpoints", group, p);
    }

    public class EventHubSender
    {
        private readonly Entity hub;
        private readonly string publisher;

        private EventHubSender(Entity hub, string publisher) { this.hub = hub; this.publisher = publisher; }

        /// <summary>From a connection string naming the hub (EntityPath) and, for a publisher's sender, the Publisher.</summary>
        public static EventHubSender CreateFromConnectionString(string connectionString) =>
            new EventHubSender(new Entity(Conn.Namespace(Conn.Endpoint(connectionString)), Conn.Get(connectionString, "EntityPath")), Conn.Get(connectionString, "Publisher"));

        /// <summary>Appends the event to a partition: the one its publisher (or partition key) hashes to, else the shortest.</summary>
        public void Send(EventData data)
        {
            lock (Entity.Gate)
            {
                var d = Hub.Get(hub);
                if (publisher != null && d.RevokedPublishers.Contains(publisher)) throw new PublisherRevokedException($"Publisher '{publisher}' is revoked on event hub '{hub.Path}'.");
                var key = publisher ?? data.PartitionKey;
                var p = key != null ? (int)(key.Aggregate(17u, (h, c) => h * 31 + c) % (uint)d.PartitionCount)
                    : Enumerable.Range(0, d.PartitionCount).OrderBy(i => File.Exists(Hub.Partition(hub, i)) ? File.ReadAllLines(Hub.Partition(hub, i)).Length : 0).First();
                if (publisher != null) data.SystemProperties["Publisher"] = publisher;
                data.EnqueuedTimeUtc = DateTime.UtcNow;
                File.AppendAllText(Hub.Partition(hub, p), JsonConvert.SerializeObject(data) + "\n");
            }
        }
    }

    public enum CloseReason { LeaseLost, Shutdown }

    public class Lease
    {
        public string PartitionId { get; internal set; }
        public string Owner { get; internal set; }
    }

    public class PartitionContext
    {
        internal Entity Hub_;
        internal string ConsumerGroup;
        internal long Next;

        public Lease Lease { get; internal set; }

        /// <summary>Stores the event's offset as where this consumer group resumes the partition.</summary>
        public Task CheckpointAsync(EventData data) => Task.Run(() =>
        {
            lock (Entity.Gate)
            {
                var f = Hub.Checkpoint(Hub_, ConsumerGroup, Lease.PartitionId);
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, data.Offset);
            }
        });
    }

    public interface IEventProcessor
    {
        Task OpenAsync(PartitionContext context);
        Task ProcessEventsAsync(PartitionContext context, IEnumerable<EventData> messages);
        Task CloseAsync(PartitionContext context, CloseReason reason);
    }

    public interface IEventProcessorFactory
    {
        IEventProcessor CreateEventProcessor(PartitionContext context);
    }

    /// <summary>Owns every partition of the hub: opens one processor each, hands it the events after the last
    /// checkpoint in batches of up to 10 (polling every 100 ms), and closes the processors on Unregister.</summary>
    public class EventProcessorHost
    {
        private readonly string hostName, consumerGroupName;
        private readonly Entity hub;
        private readonly List<Tuple<PartitionContext, IEventProcessor>> owned = new List<Tuple<PartitionContext, IEventProcessor>>();
        private volatile bool stopping;
        private Thread pump;

        /// <summary>
        /// The storage connection string is ignored, and this host owns every partition. The real
        /// host keeps its leases and checkpoints in Azure Storage and shares partitions with other
        /// hosts of the same consumer group.
        /// </summary>
        public EventProcessorHost(string hostName, string eventHubPath, string consumerGroupName, string eventHubConnectionString, string storageConnectionString)
        {
            this.hostName = hostName;
            this.consumerGroupName = consumerGroupName;
            hub = new Entity(Conn.Namespace(Conn.Endpoint(eventHubConnectionString)), eventHubPath);
        }

        public async Task RegisterEventProcessorFactoryAsync(IEventProcessorFactory factory)
        {
            for (var p = 0; p < Hub.Get(hub).PartitionCount; p++)
            {
                var cp = Hub.Checkpoint(hub, consumerGroupName, p.ToString());
                var context = new PartitionContext { Hub_ = hub, ConsumerGroup = consumerGroupName, Lease = new Lease { PartitionId = p.ToString(), Owner = hostName }, Next = File.Exists(cp) ? long.Parse(File.ReadAllText(cp)) + 1 : 0 };
                var processor = factory.CreateEventProcessor(context);
                await processor.OpenAsync(context);
                owned.Add(Tuple.Create(context, processor));
            }
            pump = new Thread(() => { while (!stopping) { foreach (var o in owned) Deliver(o.Item1, o.Item2); Thread.Sleep(100); } }) { IsBackground = true };
            pump.Start();
        }

        private void Deliver(PartitionContext context, IEventProcessor processor)
        {
            List<EventData> batch;
            lock (Entity.Gate)
            {
                var f = Hub.Partition(hub, int.Parse(context.Lease.PartitionId));
                batch = (File.Exists(f) ? File.ReadAllLines(f) : new string[0]).Select((l, i) => new { l, i }).Skip((int)context.Next).Take(10).Select(x =>
                {
                    var e = JsonConvert.DeserializeObject<EventData>(x.l);
                    e.Offset = x.i.ToString();
                    e.SequenceNumber = x.i;
                    return e;
                }).ToList();
            }
            if (batch.Count == 0) return;
            try { processor.ProcessEventsAsync(context, batch).Wait(); context.Next += batch.Count; }
            catch (Exception) { /* the batch is offered again on the next round */ }
        }

        public async Task UnregisterAsync()
        {
            stopping = true;
            pump?.Join();
            foreach (var o in owned) await o.Item2.CloseAsync(o.Item1, CloseReason.Shutdown);
            owned.Clear();
        }
    }
}
