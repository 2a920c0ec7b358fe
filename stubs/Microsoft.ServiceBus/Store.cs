// Stand-in for the service bus server behind Microsoft.ServiceBus: every entity is a folder under
// SERVICEBUS_STUB_ROOT (default $TMP/servicebus-stub)/<namespace>/<entity path>, one JSON file a message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Transactions;
using Newtonsoft.Json;

namespace Microsoft.ServiceBus.Messaging
{
    internal class StoredMessage
    {
        public string MessageId, SessionId, ReplyTo, ReplyToSessionId, ContentType, PartitionKey, ViaPartitionKey, Publisher;
        public byte[] Body;
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        public long SequenceNumber;
        public int DeliveryCount;
        public DateTime EnqueuedTimeUtc, ScheduledEnqueueTimeUtc, LockedUntilUtc;
        public TimeSpan TimeToLive = TimeSpan.MaxValue;
        public Guid LockToken;

        public StoredMessage Copy() { var c = (StoredMessage)MemberwiseClone(); c.Properties = new Dictionary<string, object>(Properties); return c; }
        public DateTime ExpiresAtUtc => TimeToLive >= DateTime.MaxValue - EnqueuedTimeUtc ? DateTime.MaxValue : EnqueuedTimeUtc + TimeToLive;
    }

    internal class SessionRecord { public DateTime LockedUntilUtc; public Guid LockToken; public byte[] State; }

    internal static class Conn
    {
        public static Dictionary<string, string> Parse(string cs) => cs.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);

        public static Uri Endpoint(string cs) => new Uri(Parse(cs)["Endpoint"]);
        public static string Namespace(Uri endpoint) => endpoint.Host.Split('.')[0];
        public static string Get(string cs, string key) => Parse(cs).TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>One entity (queue, topic, subscription, dead-letter queue or event hub) kept as a folder.</summary>
    internal class Entity
    {
        internal static readonly object Gate = new object();
        internal const string DeadLetter = "$DeadLetterQueue";
        internal static readonly string[] Kinds = { "queue", "topic", "subscription", "eventhub" };
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };

        public Entity(string ns, string path) { Namespace = ns; Path = path.Trim('/'); Dir = System.IO.Path.Combine(Root, ns, Path.Replace('/', System.IO.Path.DirectorySeparatorChar)); }

        public static string Root => Environment.GetEnvironmentVariable("SERVICEBUS_STUB_ROOT") ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "servicebus-stub");
        public string Namespace { get; }
        public string Path { get; }
        public string Dir { get; }
        private bool IsDeadLetter => Path.EndsWith("/" + DeadLetter);
        private Entity Parent => new Entity(Namespace, Path.Substring(0, Path.Length - DeadLetter.Length - 1));
        public Entity DeadLetterQueue => new Entity(Namespace, Path + "/" + DeadLetter);

        public static T Read<T>(string file) => JsonConvert.DeserializeObject<T>(File.ReadAllText(file), Json);
        public static void Write(string file, object o) { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)); File.WriteAllText(file, JsonConvert.SerializeObject(o, Json)); }
        public string File_(string kind) => System.IO.Path.Combine(Dir, "$" + kind + ".json");
        public string Kind => Kinds.FirstOrDefault(k => File.Exists(File_(k)));

        public EntityDescription Description
        {
            get
            {
                if (IsDeadLetter) { var d = Parent.Description; d.EnableDeadLetteringOnMessageExpiration = false; d.MaxDeliveryCount = int.MaxValue; d.RequiresDuplicateDetection = false; return d; }
                switch (Kind)
                {
                    case "queue": return Read<QueueDescription>(File_("queue"));
                    case "topic": return Read<TopicDescription>(File_("topic"));
                    case "subscription": return Read<SubscriptionDescription>(File_("subscription"));
                    default: throw new MessagingEntityNotFoundException($"Entity '{Path}' was not found in namespace '{Namespace}'.");
                }
            }
        }

        private IEnumerable<string> MessageFiles => Directory.Exists(Dir) ? Directory.GetFiles(Dir, "*.msg").OrderBy(f => f) : Enumerable.Empty<string>();
        private string FileOf(long seq) => System.IO.Path.Combine(Dir, seq.ToString("D20") + ".msg");

        public int Count => MessageFiles.Count();

        /// <summary>Runs now, or when an ambient transaction commits (nothing happens if it rolls back).</summary>
        public static void Transacted(Action op)
        {
            var tx = Transaction.Current;
            if (tx == null) { lock (Gate) op(); return; }
            // Inside an ambient transaction the operation runs only from the commit callback, so a
            // lost lock in Complete, Abandon or DeadLetterMessage throws there rather than from
            // the call. The real client sends the settlement to the broker during the call.
            tx.TransactionCompleted += (s, e) => { if (e.Transaction.TransactionInformation.Status == TransactionStatus.Committed) lock (Gate) op(); };
        }

        /// <summary>Enqueues a message; a topic keeps it in its own log and hands a copy to every subscription whose filter matches.</summary>
        public long Send(StoredMessage m, long sequenceNumber = 0)
        {
            lock (Gate)
            {
                var d = Description;
                if (d.RequiresDuplicateDetection && m.MessageId != null && IsDuplicate(m.MessageId, d.DuplicateDetectionHistoryTimeWindow)) return 0;
                m = m.Copy();
                m.SequenceNumber = sequenceNumber != 0 ? sequenceNumber : NextSequenceNumber();
                m.EnqueuedTimeUtc = DateTime.UtcNow;
                if (m.TimeToLive > d.DefaultMessageTimeToLive) m.TimeToLive = d.DefaultMessageTimeToLive;
                m.DeliveryCount = 0; m.LockedUntilUtc = DateTime.MinValue;
                Write(FileOf(m.SequenceNumber), m);
                if (d is TopicDescription)
                {
                    foreach (var sub in Directory.Exists(System.IO.Path.Combine(Dir, "Subscriptions")) ? Directory.GetDirectories(System.IO.Path.Combine(Dir, "Subscriptions")) : new string[0])
                    {
                        var s = new Entity(Namespace, Path + "/Subscriptions/" + System.IO.Path.GetFileName(sub));
                        if (s.Kind == "subscription" && Matches(((SubscriptionDescription)s.Description).Filter, m)) s.Send(m, m.SequenceNumber);
                    }
                }
                return m.SequenceNumber;
            }
        }

        private long NextSequenceNumber()
        {
            var file = System.IO.Path.Combine(Directory.CreateDirectory(Dir).FullName, "$seq");
            long seq = File.Exists(file) ? long.Parse(File.ReadAllText(file)) + 1 : 1;
            File.WriteAllText(file, seq.ToString());
            return seq;
        }

        private bool IsDuplicate(string id, TimeSpan window)
        {
            var file = System.IO.Path.Combine(Dir, "$ids");
            var now = DateTime.UtcNow;
            var seen = File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Split(' ')).Where(p => new DateTime(long.Parse(p[0])) + window > now).ToList() : new List<string[]>();
            var dup = seen.Any(p => p[1] == id);
            if (!dup) seen.Add(new[] { now.Ticks.ToString(), id });
            File.WriteAllLines(file, seen.Select(p => p[0] + " " + p[1]));
            return dup;
        }

        /// <summary>A subscription filter: conditions "name = 'value'" (or numbers) joined by AND; none or "1=1" takes every message.</summary>
        private static bool Matches(string filter, StoredMessage m) => string.IsNullOrWhiteSpace(filter) || filter.Trim() == "1=1" ||
            Regex.Split(filter, @"\s+AND\s+", RegexOptions.IgnoreCase).All(c =>
            {
                // Any condition that is not a single equality, such as OR, <>, LIKE or EXISTS,
                // fails this pattern and the subscription gets nothing, while the service's SQL
                // filters accept them. Values are compared as strings here, so 5 and '5' both
                // match a property holding 5.
                var p = Regex.Match(c.Trim(), @"^\[?([\w.]+)\]?\s*=\s*'?([^']*)'?$");
                return p.Success && m.Properties.TryGetValue(p.Groups[1].Value, out var v) && Convert.ToString(v) == p.Groups[2].Value;
            });

        public bool Cancel(long seq)
        {
            lock (Gate)
            {
                var found = File.Exists(FileOf(seq));
                foreach (var f in Directory.GetFiles(Dir, System.IO.Path.GetFileName(FileOf(seq)), SearchOption.AllDirectories)) File.Delete(f);
                return found;
            }
        }

        /// <summary>Messages in order, expired ones moved to the dead-letter queue (or dropped) on the way.</summary>
        private IEnumerable<StoredMessage> Live()
        {
            var d = Description;
            foreach (var f in MessageFiles.ToList())
            {
                var m = Read<StoredMessage>(f);
                if (m.ExpiresAtUtc <= DateTime.UtcNow)
                {
                    File.Delete(f);
                    if (d.EnableDeadLetteringOnMessageExpiration) DeadLetterQueue.Send(Tag(m, "TTLExpiredException", "The message expired"));
                    continue;
                }
                yield return m;
            }
        }

        public List<StoredMessage> Peek(int count, long from = 0, string sessionId = null)
        {
            lock (Gate) return Live().Where(m => m.SequenceNumber >= from && (sessionId == null || m.SessionId == sessionId)).Take(count).ToList();
        }

        /// <summary>Takes the first visible message (not scheduled for later, not locked): locks it for the lock duration, or removes it.</summary>
        public StoredMessage TryReceive(ReceiveMode mode, Func<StoredMessage, bool> filter)
        {
            lock (Gate)
            {
                var now = DateTime.UtcNow;
                var m = Live().FirstOrDefault(x => x.ScheduledEnqueueTimeUtc <= now && x.LockedUntilUtc <= now && filter(x));
                if (m == null) return null;
                m.DeliveryCount++;
                if (mode == ReceiveMode.ReceiveAndDelete) { File.Delete(FileOf(m.SequenceNumber)); return m; }
                m.LockToken = Guid.NewGuid();
                m.LockedUntilUtc = now + Description.LockDuration;
                Write(FileOf(m.SequenceNumber), m);
                return m;
            }
        }

        public static T Poll<T>(TimeSpan wait, Func<T> attempt) where T : class
        {
            var end = DateTime.UtcNow + wait;
            for (var r = attempt(); ; r = attempt())
            {
                if (r != null || DateTime.UtcNow >= end) return r;
                Thread.Sleep(50);
            }
        }

        /// <summary>Checks that the message is still on the entity and locked by this receiver.</summary>
        private StoredMessage Locked(StoredMessage m)
        {
            var f = FileOf(m.SequenceNumber);
            var stored = File.Exists(f) ? Read<StoredMessage>(f) : null;
            if (stored == null || stored.LockToken != m.LockToken || m.LockToken == Guid.Empty || stored.LockedUntilUtc <= DateTime.UtcNow)
                throw new MessageLockLostException($"The lock supplied is invalid. Either the lock expired, or the message has already been removed from the queue. Reference: {Path}/{m.SequenceNumber}");
            return stored;
        }

        public void Complete(StoredMessage m) => Transacted(() => { Locked(m); File.Delete(FileOf(m.SequenceNumber)); });

        public void Abandon(StoredMessage m) => Transacted(() =>
        {
            var s = Locked(m);
            // Only an abandon dead-letters a message for too many deliveries. A message whose lock
            // just lapses is received again with a rising delivery count and is never moved,
            // whereas the service dead-letters it once the count passes MaxDeliveryCount.
            if (s.DeliveryCount >= Description.MaxDeliveryCount) { File.Delete(FileOf(s.SequenceNumber)); DeadLetterQueue.Send(Tag(s, "MaxDeliveryCountExceeded", "Message could not be consumed after " + s.DeliveryCount + " delivery attempts.")); return; }
            s.LockedUntilUtc = DateTime.MinValue; s.LockToken = Guid.Empty;
            Write(FileOf(s.SequenceNumber), s);
        });

        public void DeadLetterMessage(StoredMessage m, string reason, string description) => Transacted(() =>
        {
            var s = Locked(m);
            File.Delete(FileOf(s.SequenceNumber));
            DeadLetterQueue.Send(Tag(s, reason, description));
        });

        public DateTime Renew(StoredMessage m)
        {
            lock (Gate)
            {
                var s = Locked(m);
                s.LockedUntilUtc = DateTime.UtcNow + Description.LockDuration;
                Write(FileOf(s.SequenceNumber), s);
                return s.LockedUntilUtc;
            }
        }

        private static StoredMessage Tag(StoredMessage m, string reason, string description)
        {
            m = m.Copy();
            if (reason != null) m.Properties["DeadLetterReason"] = reason;
            if (description != null) m.Properties["DeadLetterErrorDescription"] = description;
            m.TimeToLive = TimeSpan.MaxValue;
            return m;
        }

        // Sessions: $sessions/<id>.json keeps the session's lock and state.
        private string SessionFile(string id) => System.IO.Path.Combine(Dir, "$sessions", id + ".json");
        public SessionRecord Session(string id) => File.Exists(SessionFile(id)) ? Read<SessionRecord>(SessionFile(id)) : new SessionRecord();
        public void Save(string id, SessionRecord r) => Write(SessionFile(id), r);

        /// <summary>Locks the given session, or the first session with a message waiting whose lock is free; null when none.</summary>
        public Tuple<string, SessionRecord> TryAcceptSession(string sessionId)
        {
            lock (Gate)
            {
                var now = DateTime.UtcNow;
                var id = sessionId ?? Live().Where(m => m.SessionId != null && m.ScheduledEnqueueTimeUtc <= now).Select(m => m.SessionId).FirstOrDefault(s => Session(s).LockedUntilUtc <= now);
                if (id == null) return null;
                var r = Session(id);
                if (r.LockedUntilUtc > now) return null;
                r.LockToken = Guid.NewGuid();
                r.LockedUntilUtc = now + Description.LockDuration;
                Save(id, r);
                return Tuple.Create(id, r);
            }
        }

        public SessionRecord SessionLocked(string id, Guid token)
        {
            var r = Session(id);
            if (r.LockToken != token || r.LockedUntilUtc <= DateTime.UtcNow)
                throw new SessionLockLostException($"The session lock has expired on the MessageSession '{id}'. Accept a new MessageSession.");
            return r;
        }
    }
}
