// Stand-in for Microsoft.ServiceBus.Messaging clients: BrokeredMessage, MessagingFactory, queue, topic and
// subscription clients, message receivers, sessions and message pumps, all over the file store (Store.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.ServiceBus.Messaging
{
    public enum ReceiveMode { PeekLock, ReceiveAndDelete }
    public enum MessageState { Active, Deferred, Scheduled }

    public class BrokeredMessage : IDisposable
    {
        internal StoredMessage M;
        private readonly Entity from;

        public BrokeredMessage(Stream messageBodyStream)
        {
            var body = new MemoryStream();
            messageBodyStream?.CopyTo(body);
            M = new StoredMessage { Body = body.ToArray(), MessageId = Guid.NewGuid().ToString("N") };
        }

        internal BrokeredMessage(StoredMessage m, Entity from) { M = m; this.from = from; }

        public string ContentType { get => M.ContentType; set => M.ContentType = value; }
        public long Size => M.Body.Length;
        public DateTime EnqueuedTimeUtc => M.EnqueuedTimeUtc;
        public DateTime ExpiresAtUtc => M.ExpiresAtUtc;
        public DateTime ScheduledEnqueueTimeUtc { get => M.ScheduledEnqueueTimeUtc; set => M.ScheduledEnqueueTimeUtc = value; }
        public long SequenceNumber => M.SequenceNumber;
        public int DeliveryCount => M.DeliveryCount;
        public DateTime LockedUntilUtc => M.LockedUntilUtc;
        /// <summary>
        /// State is worked out here from the scheduled time alone, so it is never Deferred, which
        /// the library reports for a deferred message.
        /// </summary>
        public MessageState State => M.ScheduledEnqueueTimeUtc > DateTime.UtcNow ? MessageState.Scheduled : MessageState.Active;
        public string MessageId { get => M.MessageId; set => M.MessageId = value; }
        public string ReplyTo { get => M.ReplyTo; set => M.ReplyTo = value; }
        public string ReplyToSessionId { get => M.ReplyToSessionId; set => M.ReplyToSessionId = value; }
        public string SessionId { get => M.SessionId; set => M.SessionId = value; }
        public string PartitionKey { get => M.PartitionKey; set => M.PartitionKey = value; }
        public string ViaPartitionKey { get => M.ViaPartitionKey; set => M.ViaPartitionKey = value; }
        public IDictionary<string, object> Properties => M.Properties;
        public TimeSpan TimeToLive { get => M.TimeToLive; set => M.TimeToLive = value; }

        /// <summary>Set once the body has been sent or read.</summary>
        public bool IsBodyConsumed { get; internal set; }

        /// <summary>The body as a stream, or (any other type) as the UTF-8 text it holds.</summary>
        public T GetBody<T>()
        {
            // Unlike the library, this stub lets the body be read any number of times and returns
            // any non-stream type as the body's UTF-8 text. The library throws
            // InvalidOperationException when the body is read a second time, and it reads other
            // types with a DataContractSerializer.
            IsBodyConsumed = true;
            return typeof(T) == typeof(Stream) ? (T)(object)new MemoryStream(M.Body) : (T)(object)Encoding.UTF8.GetString(M.Body);
        }

        public BrokeredMessage Clone() { var m = M.Copy(); m.SequenceNumber = 0; m.LockToken = Guid.Empty; return new BrokeredMessage(m, null); }

        private Entity Source => from ?? throw new InvalidOperationException("The operation cannot be completed because the message was not received.");
        public void Complete() => Source.Complete(M);
        public void Abandon() => Source.Abandon(M);
        public void RenewLock() => M.LockedUntilUtc = Source.Renew(M);
        public void DeadLetter() => Source.DeadLetterMessage(M, null, null);
        public void DeadLetter(string deadLetterReason, string deadLetterErrorDescription) => Source.DeadLetterMessage(M, deadLetterReason, deadLetterErrorDescription);
        /// <summary>
        /// Dispose does nothing here, so the message stays usable. In the library it releases the
        /// message, and later use throws ObjectDisposedException.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Sending here only marks the body as consumed. The library throws
        /// InvalidOperationException when asked to send a message whose body was already consumed,
        /// or one that was received.
        /// </summary>
        internal StoredMessage TakeForSend() { IsBodyConsumed = true; return M; }
    }

    public class MessagingFactory
    {
        internal readonly string Ns;
        /// <summary>
        /// Only the two pump loops read this flag. In this stub, clients made by a closed factory
        /// still send and receive, while the library closes them with the factory, so their later
        /// calls throw.
        /// </summary>
        internal volatile bool Closed;

        private MessagingFactory(string ns) { Ns = ns; }

        public static MessagingFactory CreateFromConnectionString(string connectionString) => new MessagingFactory(Conn.Namespace(Conn.Endpoint(connectionString)));
        public QueueClient CreateQueueClient(string path, ReceiveMode receiveMode) => new QueueClient(this, path, receiveMode);
        public TopicClient CreateTopicClient(string path) => new TopicClient(this, path);
        public SubscriptionClient CreateSubscriptionClient(string topicPath, string name, ReceiveMode receiveMode) => new SubscriptionClient(this, topicPath, name, receiveMode);
        public MessageReceiver CreateMessageReceiver(string entityPath, ReceiveMode receiveMode) => new MessageReceiver(this, entityPath, receiveMode);

        /// <summary>Stops every client and message pump made by this factory.</summary>
        public void Close() => Closed = true;
    }

    public class ExceptionReceivedEventArgs : EventArgs
    {
        public ExceptionReceivedEventArgs(Exception exception, string action) { Exception = exception; Action = action; }
        public Exception Exception { get; }
        public string Action { get; }
    }

    /// <summary>What the two message pumps' options share.</summary>
    public abstract class PumpOptions
    {
        public bool AutoComplete { get; set; } = true;
        public TimeSpan AutoRenewTimeout { get; set; } = TimeSpan.FromMinutes(5);
        public event EventHandler<ExceptionReceivedEventArgs> ExceptionReceived;
        internal void Raise(Exception e, string action) => ExceptionReceived?.Invoke(this, new ExceptionReceivedEventArgs(e, action));
    }

    public class OnMessageOptions : PumpOptions { public int MaxConcurrentCalls { get; set; } = 1; }

    public class SessionHandlerOptions : PumpOptions
    {
        public int MaxConcurrentSessions { get; set; } = 1;
        public TimeSpan MessageWaitTimeout { get; set; } = TimeSpan.FromMinutes(1);
    }

    public interface IMessageSessionHandler
    {
        void OnMessage(MessageSession session, BrokeredMessage message);
        void OnCloseSession(MessageSession session);
        void OnSessionLost(Exception exception);
    }

    /// <summary>Receiving side of queues, subscriptions and dead-letter queues.</summary>
    public class MessageReceiver
    {
        internal readonly Entity Entity;
        internal readonly ReceiveMode Mode;

        internal MessageReceiver(MessagingFactory factory, string path, ReceiveMode mode) { MessagingFactory = factory; Entity = new Entity(factory.Ns, path); Mode = mode; }

        public MessagingFactory MessagingFactory { get; }
        public string Path => Entity.Path;

        internal BrokeredMessage Wrap(StoredMessage m) => m == null ? null : new BrokeredMessage(m, Entity);

        public BrokeredMessage Receive(TimeSpan serverWaitTime)
        {
            var sessionful = Entity.Description.RequiresSession;
            return Wrap(Entity.Poll(serverWaitTime, () => Entity.TryReceive(Mode, m => m.SessionId == null || !sessionful)));
        }

        public IEnumerable<BrokeredMessage> ReceiveBatch(int messageCount, TimeSpan serverWaitTime)
        {
            var first = Receive(serverWaitTime);
            var list = new List<BrokeredMessage>();
            for (var m = first; m != null && list.Count < messageCount; m = list.Count < messageCount ? Receive(TimeSpan.Zero) : null) list.Add(m);
            return list;
        }

        public Task<IEnumerable<BrokeredMessage>> ReceiveBatchAsync(int messageCount, TimeSpan serverWaitTime) => Task.Run(() => ReceiveBatch(messageCount, serverWaitTime));

        private long lastPeekedSequenceNumber = -1;

        /// <summary>Browses without locking: each Peek reads the message after the one peeked last; Peek(n) starts at sequence number n.</summary>
        public BrokeredMessage Peek() => Peek(lastPeekedSequenceNumber + 1);

        public BrokeredMessage Peek(long fromSequenceNumber)
        {
            var m = Wrap(Entity.Peek(1, fromSequenceNumber).FirstOrDefault());
            if (m != null) lastPeekedSequenceNumber = m.SequenceNumber;
            return m;
        }

        public void OnMessage(Action<BrokeredMessage> callback) => OnMessage(callback, new OnMessageOptions());

        /// <summary>Starts MaxConcurrentCalls pump threads that run until the factory is closed.</summary>
        public void OnMessage(Action<BrokeredMessage> callback, OnMessageOptions options)
        {
            // Each call here starts more pump threads. The library throws
            // InvalidOperationException when OnMessage is called a second time on the same client.
            for (var i = 0; i < options.MaxConcurrentCalls; i++)
                Pump(options, () => { var m = Receive(TimeSpan.FromSeconds(1)); if (m != null) Handle(m, () => callback(m), options); });
        }

        public MessageSession AcceptMessageSession(TimeSpan serverWaitTime) => AcceptMessageSession(null, serverWaitTime);

        /// <summary>Locks the named session (or the next one with messages waiting); TimeoutException when none can be had in time.</summary>
        public MessageSession AcceptMessageSession(string sessionId, TimeSpan serverWaitTime)
        {
            var s = Entity.Poll(serverWaitTime, () => Entity.TryAcceptSession(sessionId));
            if (s == null) throw new TimeoutException($"No session{(sessionId == null ? "" : " '" + sessionId + "'")} could be accepted on '{Path}' within {serverWaitTime}.");
            return new MessageSession(this, s.Item1, s.Item2);
        }

        public Task<MessageSession> AcceptMessageSessionAsync(TimeSpan serverWaitTime) => Task.Run(() => AcceptMessageSession(serverWaitTime));
        public Task<MessageSession> AcceptMessageSessionAsync(string sessionId, TimeSpan serverWaitTime) => Task.Run(() => AcceptMessageSession(sessionId, serverWaitTime));

        public void RegisterSessionHandler(Type handlerType) => RegisterSessionHandler(handlerType, new SessionHandlerOptions());

        /// <summary>Each pump thread accepts a session, hands its messages to a new handler of the given type until none comes within MessageWaitTimeout, then closes it.</summary>
        public void RegisterSessionHandler(Type handlerType, SessionHandlerOptions options)
        {
            for (var i = 0; i < options.MaxConcurrentSessions; i++)
                Pump(options, () =>
                {
                    MessageSession session;
                    try { session = AcceptMessageSession(TimeSpan.FromSeconds(1)); } catch (TimeoutException) { return; }
                    var handler = (IMessageSessionHandler)Activator.CreateInstance(handlerType);
                    try
                    {
                        for (var m = session.Receive(options.MessageWaitTimeout); m != null && !MessagingFactory.Closed; m = session.Receive(options.MessageWaitTimeout))
                            Handle(m, () => handler.OnMessage(session, m), options);
                        session.Close();
                        handler.OnCloseSession(session);
                    }
                    catch (SessionLockLostException e) { handler.OnSessionLost(e); }
                });
        }

        private void Pump(PumpOptions options, Action step) => new Thread(() =>
        {
            while (!MessagingFactory.Closed)
                try { step(); } catch (Exception e) { options.Raise(e, "Receive"); Thread.Sleep(100); }
        }) { IsBackground = true }.Start();

        /// <summary>Runs the callback while renewing the message lock (up to AutoRenewTimeout); then completes it (AutoComplete) or, on failure, abandons it.</summary>
        private void Handle(BrokeredMessage m, Action callback, PumpOptions options)
        {
            var renewUntil = DateTime.UtcNow + options.AutoRenewTimeout;
            var period = TimeSpan.FromTicks(Math.Max((m.LockedUntilUtc - DateTime.UtcNow).Ticks / 2, TimeSpan.FromMilliseconds(100).Ticks));
            Exception failure = null;
            using (new Timer(_ => { try { if (DateTime.UtcNow < renewUntil) m.RenewLock(); } catch (Exception e) { options.Raise(e, "RenewLock"); } }, null, period, period))
            {
                try { callback(); } catch (Exception e) { failure = e; options.Raise(e, "UserCallback"); }
            }
            if (Mode != ReceiveMode.PeekLock) return;
            try
            {
                if (failure != null) m.Abandon();
                else if (options.AutoComplete) m.Complete();
            }
            catch (Exception e) { options.Raise(e, failure != null ? "Abandon" : "Complete"); }
        }

        internal void Send(BrokeredMessage message) => Entity.Transacted(() => Entity.Send(message.TakeForSend()));

        /// <summary>The stand-in's receiver holds no connection of its own, so closing it releases nothing.</summary>
        public void Close() { }
    }

    public class QueueClient : MessageReceiver
    {
        internal QueueClient(MessagingFactory factory, string path, ReceiveMode mode) : base(factory, path, mode) { }

        public static QueueClient CreateFromConnectionString(string connectionString, ReceiveMode mode) =>
            MessagingFactory.CreateFromConnectionString(connectionString).CreateQueueClient(Conn.Get(connectionString, "EntityPath"), mode);

        public static string FormatDeadLetterPath(string queuePath) => queuePath + "/" + Entity.DeadLetter;

        public new void Send(BrokeredMessage message) => base.Send(message);
        public Task SendAsync(BrokeredMessage message) => Task.Run(() => Send(message));
    }

    public class SubscriptionClient : MessageReceiver
    {
        internal SubscriptionClient(MessagingFactory factory, string topicPath, string name, ReceiveMode mode) : base(factory, topicPath + "/Subscriptions/" + name, mode) { }

        public static SubscriptionClient CreateFromConnectionString(string connectionString, string topicPath, string name, ReceiveMode mode) =>
            MessagingFactory.CreateFromConnectionString(connectionString).CreateSubscriptionClient(topicPath, name, mode);

        public static string FormatDeadLetterPath(string topicPath, string subscriptionName) => topicPath + "/Subscriptions/" + subscriptionName + "/" + Entity.DeadLetter;
    }

    public class TopicClient
    {
        private readonly Entity entity;

        internal TopicClient(MessagingFactory factory, string path) { MessagingFactory = factory; entity = new Entity(factory.Ns, path); }

        public static TopicClient CreateFromConnectionString(string connectionString, string path) => MessagingFactory.CreateFromConnectionString(connectionString).CreateTopicClient(path);

        public MessagingFactory MessagingFactory { get; }
        public string Path => entity.Path;

        public void Send(BrokeredMessage message) => Entity.Transacted(() => entity.Send(message.TakeForSend()));

        /// <summary>The topic keeps what was sent to it; Peek reads that back, oldest first.</summary>
        public BrokeredMessage Peek() => Peek(0);
        public BrokeredMessage Peek(long fromSequenceNumber) { var m = entity.Peek(1, fromSequenceNumber).FirstOrDefault(); return m == null ? null : new BrokeredMessage(m, null); }

        public Task<long> ScheduleMessageAsync(BrokeredMessage message, DateTimeOffset scheduleEnqueueTimeUtc)
        {
            message.ScheduledEnqueueTimeUtc = scheduleEnqueueTimeUtc.UtcDateTime;
            return Task.Run(() => entity.Send(message.TakeForSend()));
        }

        /// <summary>Takes the scheduled message off the topic and its subscriptions; MessageNotFoundException when it is not there.</summary>
        public Task CancelScheduledMessageAsync(long sequenceNumber) => Task.Run(() =>
        {
            if (!entity.Cancel(sequenceNumber)) throw new MessageNotFoundException($"The scheduled message with sequence number {sequenceNumber} was not found on '{Path}'.");
        });
    }

    /// <summary>A locked session of a queue or subscription: its messages, its state and its lock.</summary>
    public class MessageSession
    {
        private readonly MessageReceiver receiver;
        private readonly Guid token;

        internal MessageSession(MessageReceiver receiver, string sessionId, SessionRecord record) { this.receiver = receiver; SessionId = sessionId; token = record.LockToken; LockedUntilUtc = record.LockedUntilUtc; }

        public string SessionId { get; }
        public DateTime LockedUntilUtc { get; private set; }

        private Entity E => receiver.Entity;
        private T Locked<T>(Func<SessionRecord, T> f) { lock (Entity.Gate) return f(E.SessionLocked(SessionId, token)); }

        public BrokeredMessage Receive(TimeSpan serverWaitTime) =>
            receiver.Wrap(Entity.Poll(serverWaitTime, () => Locked(r => E.TryReceive(receiver.Mode, m => m.SessionId == SessionId))));

        public IEnumerable<BrokeredMessage> ReceiveBatch(int messageCount, TimeSpan serverWaitTime)
        {
            var list = new List<BrokeredMessage>();
            for (var m = Receive(serverWaitTime); m != null; m = list.Count < messageCount ? Receive(TimeSpan.Zero) : null) list.Add(m);
            return list;
        }

        public Task<IEnumerable<BrokeredMessage>> ReceiveBatchAsync(int messageCount, TimeSpan serverWaitTime) => Task.Run(() => ReceiveBatch(messageCount, serverWaitTime));
        public BrokeredMessage Peek() => PeekBatch(1).FirstOrDefault();
        public IEnumerable<BrokeredMessage> PeekBatch(int messageCount) => E.Peek(messageCount, 0, SessionId).Select(m => new BrokeredMessage(m, null)).ToList();
        public Task<IEnumerable<BrokeredMessage>> PeekBatchAsync(int messageCount) => Task.Run(() => PeekBatch(messageCount));

        public Stream GetState() => Locked(r => r.State == null ? null : new MemoryStream(r.State));

        public void SetState(Stream sessionState) => Locked(r =>
        {
            var b = new MemoryStream();
            sessionState?.CopyTo(b);
            r.State = sessionState == null ? null : b.ToArray();
            E.Save(SessionId, r);
            return 0;
        });

        public void RenewLock() => LockedUntilUtc = Locked(r => { r.LockedUntilUtc = DateTime.UtcNow + E.Description.LockDuration; E.Save(SessionId, r); return r.LockedUntilUtc; });

        /// <summary>Gives the session lock back (a second Close does nothing).</summary>
        public void Close()
        {
            lock (Entity.Gate)
            {
                var r = E.Session(SessionId);
                if (r.LockToken == token) { r.LockedUntilUtc = DateTime.MinValue; r.LockToken = Guid.Empty; E.Save(SessionId, r); }
            }
        }
    }
}
