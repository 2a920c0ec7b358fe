// Stand-in for Microsoft.WindowsAzure.Storage.Queue: a queue is the folder "<account>/$queues/<queue>/" with one JSON file per message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Auth;
using Newtonsoft.Json;

namespace Microsoft.WindowsAzure.Storage.Queue
{
    public enum QueueListingDetails { None = 0, Metadata = 1, All = 1 }
    [Flags] public enum MessageUpdateFields { Visibility = 1, Content = 2 }

    public class QueueRequestOptions { }

    public class CloudQueueMessage
    {
        public CloudQueueMessage(string content) { AsString = content; }
        public string Id { get; set; }
        public string PopReceipt { get; set; }
        public int DequeueCount { get; set; }
        public DateTimeOffset? InsertionTime { get; set; }
        public DateTimeOffset? ExpirationTime { get; set; }
        public DateTimeOffset? NextVisibleTime { get; set; }
        public string AsString { get; set; }
        public void SetMessageContent(string content) { AsString = content; }
    }

    public class CloudQueueClient
    {
        public CloudQueueClient(Uri baseUri, StorageCredentials credentials) { BaseUri = baseUri; Credentials = credentials; }
        public Uri BaseUri { get; }
        public StorageCredentials Credentials { get; }
        public CloudQueue GetQueueReference(string queueName) => new CloudQueue(new Uri(BaseUri.AbsoluteUri.TrimEnd('/') + "/" + queueName));

        public IEnumerable<CloudQueue> ListQueues(string prefix, QueueListingDetails queueListingDetails, QueueRequestOptions options, OperationContext operationContext)
        {
            StubStore.Split(BaseUri, out var dir);
            dir = Path.Combine(dir, "$queues");
            // The listing details, options and operation context are ignored, so no queue metadata
            // is ever loaded, whereas the real client fetches metadata when Metadata is requested.
            return !Directory.Exists(dir) ? new CloudQueue[0] : Directory.GetDirectories(dir).Select(Path.GetFileName)
                .Where(n => prefix == null || n.StartsWith(prefix)).OrderBy(n => n, StringComparer.Ordinal).Select(GetQueueReference).ToList();
        }
    }

    public class CloudQueue
    {
        public CloudQueue(Uri queueAddress)
        {
            Uri = StubStore.Base(queueAddress);
            var rest = StubStore.Split(Uri, out var accountDir);
            Name = rest[0];
            Dir = Path.Combine(accountDir, "$queues", Name);
        }

        public Uri Uri { get; }
        public string Name { get; }
        internal string Dir { get; }
        public int? ApproximateMessageCount { get; private set; }

        private List<(string File, CloudQueueMessage Msg)> Messages()
        {
            if (!Directory.Exists(Dir)) throw StubStore.Error(HttpStatusCode.NotFound, "QueueNotFound");
            var now = DateTimeOffset.UtcNow;
            var all = Directory.GetFiles(Dir, "*.json").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => (f, JsonConvert.DeserializeObject<CloudQueueMessage>(File.ReadAllText(f)))).ToList();
            foreach (var m in all.Where(m => m.Item2.ExpirationTime < now)) File.Delete(m.f);
            return all.Where(m => !(m.Item2.ExpirationTime < now)).ToList();
        }

        private static void Save(string file, CloudQueueMessage m) => File.WriteAllText(file, JsonConvert.SerializeObject(m));

        public void FetchAttributes(QueueRequestOptions options = null, OperationContext operationContext = null) { lock (StubStore.Lock) ApproximateMessageCount = Messages().Count; }
        public Task FetchAttributesAsync(QueueRequestOptions options, OperationContext operationContext) => StubStore.Run(() => FetchAttributes());

        public bool CreateIfNotExists(QueueRequestOptions options = null, OperationContext operationContext = null)
        {
            if (Directory.Exists(Dir)) return false;
            Directory.CreateDirectory(Dir);
            return true;
        }

        public Task<bool> CreateIfNotExistsAsync(QueueRequestOptions options, OperationContext operationContext) => StubStore.Run(() => CreateIfNotExists());

        public bool DeleteIfExists(QueueRequestOptions options = null, OperationContext operationContext = null)
        {
            if (!Directory.Exists(Dir)) return false;
            Directory.Delete(Dir, true);
            return true;
        }

        public void AddMessage(CloudQueueMessage message, TimeSpan? timeToLive = null, TimeSpan? initialVisibilityDelay = null, QueueRequestOptions options = null, OperationContext operationContext = null)
        {
            lock (StubStore.Lock)
            {
                if (!Directory.Exists(Dir)) throw StubStore.Error(HttpStatusCode.NotFound, "QueueNotFound");
                var now = DateTimeOffset.UtcNow;
                message.Id = Guid.NewGuid().ToString();
                message.InsertionTime = now;
                message.ExpirationTime = now + (timeToLive ?? TimeSpan.FromDays(7));
                message.NextVisibleTime = now + (initialVisibilityDelay ?? TimeSpan.Zero);
                message.PopReceipt = Guid.NewGuid().ToString();
                Save(Path.Combine(Dir, $"{now.UtcTicks:D20}-{message.Id}.json"), message);
            }
        }

        public Task AddMessageAsync(CloudQueueMessage message, TimeSpan? timeToLive, TimeSpan? initialVisibilityDelay, QueueRequestOptions options, OperationContext operationContext) =>
            StubStore.Run(() => AddMessage(message, timeToLive, initialVisibilityDelay));

        public CloudQueueMessage PeekMessage(QueueRequestOptions options = null, OperationContext operationContext = null)
        {
            lock (StubStore.Lock) return Messages().Select(m => m.Msg).FirstOrDefault(m => m.NextVisibleTime <= DateTimeOffset.UtcNow);
        }

        /// <summary>Takes visible messages, hides them for the visibility timeout (default 30 s) and gives each a new pop receipt.</summary>
        public IEnumerable<CloudQueueMessage> GetMessages(int messageCount, TimeSpan? visibilityTimeout = null, QueueRequestOptions options = null, OperationContext operationContext = null)
        {
            lock (StubStore.Lock)
            {
                var now = DateTimeOffset.UtcNow;
                // No bounds check is made on messageCount here, unlike the real client, which
                // throws ArgumentOutOfRangeException for counts outside 1 to 32.
                var taken = Messages().Where(m => m.Msg.NextVisibleTime <= now).Take(messageCount).ToList();
                foreach (var (file, m) in taken)
                {
                    m.DequeueCount++;
                    m.PopReceipt = Guid.NewGuid().ToString();
                    m.NextVisibleTime = now + (visibilityTimeout ?? TimeSpan.FromSeconds(30));
                    Save(file, m);
                }
                return taken.Select(t => t.Msg).ToList();
            }
        }

        public CloudQueueMessage GetMessage(TimeSpan? visibilityTimeout = null, QueueRequestOptions options = null, OperationContext operationContext = null) => GetMessages(1, visibilityTimeout).FirstOrDefault();

        public Task<IEnumerable<CloudQueueMessage>> GetMessagesAsync(int messageCount, TimeSpan? visibilityTimeout, QueueRequestOptions options, OperationContext operationContext) =>
            StubStore.Run(() => GetMessages(messageCount, visibilityTimeout));

        private (string File, CloudQueueMessage Msg) Find(CloudQueueMessage message)
        {
            var found = Messages().FirstOrDefault(m => m.Msg.Id == message.Id);
            if (found.File == null) throw StubStore.Error(HttpStatusCode.NotFound, "MessageNotFound");
            if (found.Msg.PopReceipt != message.PopReceipt) throw StubStore.Error(HttpStatusCode.BadRequest, "PopReceiptMismatch");
            return found;
        }

        public void DeleteMessage(CloudQueueMessage message, QueueRequestOptions options = null, OperationContext operationContext = null) { lock (StubStore.Lock) File.Delete(Find(message).File); }
        public Task DeleteMessageAsync(CloudQueueMessage message, QueueRequestOptions options, OperationContext operationContext) => StubStore.Run(() => DeleteMessage(message));

        public void UpdateMessage(CloudQueueMessage message, TimeSpan visibilityTimeout, MessageUpdateFields updateFields, QueueRequestOptions options = null, OperationContext operationContext = null)
        {
            lock (StubStore.Lock)
            {
                var (file, stored) = Find(message);
                // The new visibility timeout is applied whatever updateFields holds, whereas the
                // real client throws ArgumentException when the Visibility flag is not set.
                stored.NextVisibleTime = DateTimeOffset.UtcNow + visibilityTimeout;
                if ((updateFields & MessageUpdateFields.Content) != 0) stored.AsString = message.AsString;
                message.PopReceipt = stored.PopReceipt = Guid.NewGuid().ToString();
                message.NextVisibleTime = stored.NextVisibleTime;
                Save(file, stored);
            }
        }

        public Task UpdateMessageAsync(CloudQueueMessage message, TimeSpan visibilityTimeout, MessageUpdateFields updateFields, QueueRequestOptions options, OperationContext operationContext) =>
            StubStore.Run(() => UpdateMessage(message, visibilityTimeout, updateFields));
    }
}
