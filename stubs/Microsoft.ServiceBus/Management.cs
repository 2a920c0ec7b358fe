// Stand-in for Microsoft.ServiceBus(.Messaging) management: NamespaceManager, entity descriptions, access rules and
// the connection-string and signature helpers. Entities are the folders of the file store (Store.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.ServiceBus.Messaging;

namespace Microsoft.ServiceBus.Messaging
{
    public enum AccessRights { Manage, Send, Listen }
    /// <summary>
    /// This stub has only two states; the library's EntityStatus also has others, such as
    /// SendDisabled and ReceiveDisabled.
    /// </summary>
    public enum EntityStatus { Active, Disabled }

    public class SharedAccessAuthorizationRule
    {
        public SharedAccessAuthorizationRule(string keyName, string primaryKey, IEnumerable<AccessRights> rights) { KeyName = keyName; PrimaryKey = primaryKey; Rights = rights.ToList(); }
        public string KeyName { get; }
        public string PrimaryKey { get; }
        public List<AccessRights> Rights { get; }
        public static string GenerateRandomKey() { var b = new byte[32]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return Convert.ToBase64String(b); }
    }

    public class AuthorizationRules : List<SharedAccessAuthorizationRule>
    {
        public bool TryGetSharedAccessAuthorizationRule(string keyName, out SharedAccessAuthorizationRule rule) => (rule = this.FirstOrDefault(r => r.KeyName == keyName)) != null;
    }

    public class MessageCountDetails { public long ActiveMessageCount { get; set; } public long DeadLetterMessageCount { get; set; } }

    /// <summary>What queues, topics and subscriptions share.</summary>
    public abstract class EntityDescription
    {
        public TimeSpan LockDuration { get; set; } = TimeSpan.FromSeconds(60);
        public TimeSpan DefaultMessageTimeToLive { get; set; } = TimeSpan.MaxValue;
        public int MaxDeliveryCount { get; set; } = 10;
        public bool RequiresSession { get; set; }
        public bool RequiresDuplicateDetection { get; set; }
        public TimeSpan DuplicateDetectionHistoryTimeWindow { get; set; } = TimeSpan.FromMinutes(10);
        public bool EnableDeadLetteringOnMessageExpiration { get; set; }
        public bool EnableBatchedOperations { get; set; }
        public long MaxSizeInMegabytes { get; set; } = 1024;
        public bool EnablePartitioning { get; set; }
        public AuthorizationRules Authorization { get; } = new AuthorizationRules();
        public long MessageCount { get; set; }
        public MessageCountDetails MessageCountDetails { get; set; } = new MessageCountDetails();
    }

    public class QueueDescription : EntityDescription { public QueueDescription(string path) { Path = path; } public string Path { get; } }
    public class TopicDescription : EntityDescription { public TopicDescription(string path) { Path = path; } public string Path { get; } }

    public class SubscriptionDescription : EntityDescription
    {
        public SubscriptionDescription(string topicPath, string name) { TopicPath = topicPath; Name = name; }
        public string TopicPath { get; }
        public string Name { get; }
        public EntityStatus Status { get; set; }
        public string Filter { get; set; }
    }

    public class EventHubDescription
    {
        public EventHubDescription(string path) { Path = path; }
        public string Path { get; }
        public int PartitionCount { get; set; } = 4;
        public AuthorizationRules Authorization { get; } = new AuthorizationRules();
        public List<string> RevokedPublishers { get; } = new List<string>();
    }

    public class SqlFilter { public SqlFilter(string sqlExpression) { SqlExpression = sqlExpression; } public string SqlExpression { get; } }
}

namespace Microsoft.ServiceBus
{
    public class NamespaceManager
    {
        private readonly string ns;

        private NamespaceManager(Uri address) { Address = address; ns = Conn.Namespace(address); }

        public static NamespaceManager CreateFromConnectionString(string connectionString) => new NamespaceManager(new UriBuilder(Conn.Endpoint(connectionString)) { Scheme = "https", Port = -1 }.Uri);

        public Uri Address { get; }

        private Entity E(string path) => new Entity(ns, path);
        private static string Sub(string topic, string name) => topic + "/Subscriptions/" + name;

        private void Create(string path, string kind, object description)
        {
            lock (Entity.Gate)
            {
                var e = E(path);
                if (e.Kind != null) throw new MessagingEntityAlreadyExistsException($"Entity '{path}' already exists.");
                Entity.Write(e.File_(kind), description);
            }
        }

        private T Get<T>(string path, string kind) where T : class
        {
            lock (Entity.Gate)
            {
                var e = E(path);
                if (e.Kind != kind) throw new MessagingEntityNotFoundException($"Entity '{path}' was not found.");
                var d = Entity.Read<T>(e.File_(kind));
                if (d is EntityDescription ed)
                {
                    ed.MessageCount = e.Count + e.DeadLetterQueue.Count;
                    ed.MessageCountDetails = new MessageCountDetails { ActiveMessageCount = e.Count, DeadLetterMessageCount = e.DeadLetterQueue.Count };
                }
                return d;
            }
        }

        private void Update(string path, string kind, object description) { lock (Entity.Gate) { Get<object>(path, kind); Entity.Write(E(path).File_(kind), description); } }

        private void Delete(string path, string kind) { lock (Entity.Gate) { Get<object>(path, kind); Directory.Delete(E(path).Dir, true); } }

        private bool Exists(string path, string kind) { lock (Entity.Gate) return E(path).Kind == kind; }

        private IEnumerable<T> List<T>(string under, string kind) where T : class
        {
            var dir = E(under).Dir;
            // Only the direct subfolders of the given path are looked at. A queue or topic whose
            // path contains a slash is therefore left out of GetQueues and GetTopics here, while
            // the library lists it.
            return Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(d => (under.Length > 0 ? under + "/" : "") + Path.GetFileName(d)).Where(p => Exists(p, kind)).Select(p => Get<T>(p, kind)).ToList() : new List<T>();
        }

        public Task CreateQueueAsync(QueueDescription description) => Task.Run(() => Create(description.Path, "queue", description));
        public QueueDescription GetQueue(string path) => Get<QueueDescription>(path, "queue");
        public Task<QueueDescription> GetQueueAsync(string path) => Task.Run(() => GetQueue(path));
        public void UpdateQueue(QueueDescription description) => Update(description.Path, "queue", description);
        public Task UpdateQueueAsync(QueueDescription description) => Task.Run(() => UpdateQueue(description));
        public bool QueueExists(string path) => Exists(path, "queue");
        public Task DeleteQueueAsync(string path) => Task.Run(() => Delete(path, "queue"));
        public IEnumerable<QueueDescription> GetQueues() => List<QueueDescription>("", "queue");
        public Task<IEnumerable<QueueDescription>> GetQueuesAsync() => Task.Run(() => GetQueues());

        public void CreateTopic(TopicDescription description) => Create(description.Path, "topic", description);
        public TopicDescription GetTopic(string path) => Get<TopicDescription>(path, "topic");
        public void UpdateTopic(TopicDescription description) => Update(description.Path, "topic", description);
        public bool TopicExists(string path) => Exists(path, "topic");
        public void DeleteTopic(string path) => Delete(path, "topic");
        public IEnumerable<TopicDescription> GetTopics() => List<TopicDescription>("", "topic");
        public Task<IEnumerable<TopicDescription>> GetTopicsAsync() => Task.Run(() => GetTopics());

        public void CreateSubscription(SubscriptionDescription description) => CreateSubscription(description, null);
        public void CreateSubscription(SubscriptionDescription description, SqlFilter filter)
        {
            lock (Entity.Gate)
            {
                Get<TopicDescription>(description.TopicPath, "topic");
                description.Filter = filter?.SqlExpression;
                Create(Sub(description.TopicPath, description.Name), "subscription", description);
            }
        }
        public SubscriptionDescription GetSubscription(string topicPath, string name) => Get<SubscriptionDescription>(Sub(topicPath, name), "subscription");
        public void UpdateSubscription(SubscriptionDescription description)
        {
            lock (Entity.Gate)
            {
                description.Filter = GetSubscription(description.TopicPath, description.Name).Filter;
                Update(Sub(description.TopicPath, description.Name), "subscription", description);
            }
        }
        public bool SubscriptionExists(string topicPath, string name) => Exists(Sub(topicPath, name), "subscription");
        public void DeleteSubscription(string topicPath, string name) => Delete(Sub(topicPath, name), "subscription");
        public IEnumerable<SubscriptionDescription> GetSubscriptions(string topicPath) => List<SubscriptionDescription>(topicPath + "/Subscriptions", "subscription");
        public Task<IEnumerable<SubscriptionDescription>> GetSubscriptionsAsync(string topicPath) => Task.Run(() => GetSubscriptions(topicPath));

        public bool EventHubExists(string path) => Exists(path, "eventhub");
        public EventHubDescription CreateEventHubIfNotExists(EventHubDescription description)
        {
            lock (Entity.Gate) { if (!EventHubExists(description.Path)) Create(description.Path, "eventhub", description); return GetEventHub(description.Path); }
        }
        public EventHubDescription GetEventHub(string path) => Get<EventHubDescription>(path, "eventhub");
        public void UpdateEventHub(EventHubDescription description) => Update(description.Path, "eventhub", description);
        public void DeleteEventHub(string path) => Delete(path, "eventhub");

        public void RevokePublisher(string eventHubPath, string publisher) => ChangePublisher(eventHubPath, d => { if (!d.RevokedPublishers.Contains(publisher)) d.RevokedPublishers.Add(publisher); });
        public void RestorePublisher(string eventHubPath, string publisher) => ChangePublisher(eventHubPath, d => d.RevokedPublishers.Remove(publisher));
        private void ChangePublisher(string path, Action<EventHubDescription> change) { lock (Entity.Gate) { var d = GetEventHub(path); change(d); UpdateEventHub(d); } }
    }

    public static class ServiceBusConnectionStringBuilder
    {
        public static string CreateUsingSharedAccessKey(Uri endpoint, string keyName, string key) =>
            $"Endpoint={Sb(endpoint)};SharedAccessKeyName={keyName};SharedAccessKey={key}";

        public static string CreateUsingSharedAccessSignature(Uri endpoint, string entityPath, string publisher, string sharedAccessSignature) =>
            $"Endpoint={Sb(endpoint)};SharedAccessSignature={sharedAccessSignature};EntityPath={entityPath};Publisher={publisher}";

        private static string Sb(Uri endpoint) => new UriBuilder(endpoint) { Scheme = "sb", Port = -1 }.Uri.ToString();
    }

    /// <summary>Signatures in the usual "SharedAccessSignature sr=..&amp;sig=..&amp;se=..&amp;skn=.." form, HMAC-SHA256 of the resource and expiry.</summary>
    public static class SharedAccessSignatureTokenProvider
    {
        public static string GetSharedAccessSignature(string keyName, string sharedAccessKey, string resource, TimeSpan tokenTimeToLive)
        {
            var expiry = ((long)(DateTime.UtcNow + tokenTimeToLive - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            var sr = WebUtility.UrlEncode(resource.ToLowerInvariant());
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(sharedAccessKey)))
            {
                var sig = WebUtility.UrlEncode(Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(sr + "\n" + expiry))));
                return $"SharedAccessSignature sr={sr}&sig={sig}&se={expiry}&skn={keyName}";
            }
        }

        public static string GetPublisherSharedAccessSignature(Uri endpoint, string entityPath, string publisher, string keyName, string key, TimeSpan tokenTimeToLive) =>
            GetSharedAccessSignature(keyName, key, $"https://{endpoint.Host}/{entityPath}/publishers/{publisher}", tokenTimeToLive);
    }
}
