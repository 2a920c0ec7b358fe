/*
 * Tests the messaging and key-vault helpers end to end: queues, topics with filtered
 * subscriptions, sessions, event hubs that forward into a queue, and key-vault secrets. Each test
 * takes its namespace helper from Bus.Ns and fresh entity names from Env.Unique, so the tests
 * share one root folder but no entity. Bus's static constructor points SERVICEBUS_STUB_ROOT at a
 * new temp folder before any helper runs, and the event-hub test reads checkpoint files under it.
 * Tests wait either through a receive bounded by Bus.Short or by polling through Bus.WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.ServiceBus.Messaging;
using Polly;
using Xunit;

namespace AzureStorageHelpers.Tests
{
    /// <summary>
    /// Helpers shared by every test class: the connection string, the namespace helper, a short
    /// receive wait and a bounded poll.
    /// </summary>
    public static class Bus
    {
        /// <summary>
        /// The namespace part of this endpoint ("testbus") is the folder name that the checkpoint
        /// path in the event-hub test expects.
        /// </summary>
        public const string Conn = "Endpoint=sb://testbus.servicebus.windows.net/;SharedAccessKeyName=Root;SharedAccessKey=a2V5";
        /// <summary>
        /// Runs before any member of Bus is used, so every helper built through Bus sees the same
        /// fresh folder, and nothing from an earlier run can be read back.
        /// </summary>
        static Bus() => Environment.SetEnvironmentVariable("SERVICEBUS_STUB_ROOT", Path.Combine(Path.GetTempPath(), "sb-tests-" + Guid.NewGuid().ToString("N")));
        public static ServiceBusNamespaceHelper Ns()
        {
            Env.Unique(""); // initialises the library's logger
            return new ServiceBusNamespaceHelper(Conn);
        }
        /// <summary>
        /// The server wait for receives that are expected to find a message already there, or to
        /// come back null.
        /// </summary>
        public static readonly TimeSpan Short = TimeSpan.FromMilliseconds(300);

        /// <summary>
        /// Calls condition every 50 ms and fails with "timed out" once 10 seconds have passed
        /// without it turning true. The check comes before each sleep, so a condition that is
        /// already true costs no wait.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (var end = DateTime.UtcNow.AddSeconds(10); !condition(); Thread.Sleep(50)) Assert.True(DateTime.UtcNow < end, "timed out");
        }
    }

    public class ServiceBusQueueTests
    {
        [Fact]
        public void SendReceiveAndResendWithNewId()
        {
            var ns = Bus.Ns();
            var name = Env.Unique("q");
            ns.CreateQueue(name);
            var queue = new ServiceBusQueueHelper(Bus.Conn, name);
            queue.Send("hello", messageId: "m1");
            Assert.False(queue.IsQueueEmpty());
            // The second check gives the same answer as the first, so checking for emptiness does
            // not take the message off the queue.
            Assert.False(queue.IsQueueEmpty());
            var m = queue.Receive(Bus.Short);
            // A first receive has DeliveryCount 1; the lock-renewal test below sees 2 after a lost
            // lock.
            Assert.Equal(("hello", "m1", 1), (m.Content, m.Id, m.DeliveryCount));
            // The resent copy keeps the content but gets a new Id, as the next receive shows.
            queue.Resend(m);
            var again = queue.Receive(Bus.Short);
            Assert.Equal("hello", again.Content);
            Assert.NotEqual("m1", again.Id);
            again.Complete();
            // Completing the resent copy leaves the queue empty, and the namespace's message count
            // agrees.
            Assert.True(queue.IsQueueEmpty());
            Assert.Equal(0, ns.QueueMessageCount(name));

            // The policy sees a send that fails in its task: here it creates the missing queue, and the retry is sent.
            var late = Env.Unique("q");
            // The queue named late does not exist yet, so the first send fails; the single retry's
            // callback creates the queue, and the second attempt succeeds.
            var retried = new ServiceBusQueueHelper(Bus.Conn, late, retryPolicy: Policy.Handle<AzureMessagingException>().Retry(1, (e, n) => ns.CreateQueue(late)));
            retried.SendAsync("async").Wait();
            Assert.Equal("async", retried.Receive(Bus.Short).Content);
        }

        [Fact]
        public void LockRenewalAndLockLost()
        {
            var ns = Bus.Ns();
            var name = Env.Unique("q");
            // A 1-second lock keeps the expiry part of the test short.
            ns.CreateQueue(name, lockDuration: TimeSpan.FromSeconds(1));
            var queue = new ServiceBusQueueHelper(Bus.Conn, name);
            queue.Send("work");
            var m = queue.Receive(Bus.Short);
            var lockedUntil = m.LockedUntilUtc;
            // Renewing at about 200 ms moves the lock's end to about 1.2 s after the receive.
            Thread.Sleep(200);
            m.Renew();
            Assert.True(m.LockedUntilUtc > lockedUntil);
            // Sleeping 1.2 s after the renewal goes past the renewed lock's end, so Complete on
            // the stale message has to fail.
            Thread.Sleep(1200);
            var e = Assert.Throws<AzureMessagingException>(() => m.Complete());
            Assert.Equal(AzureMessagingExceptionErrorCode.MessageLockLostException, e.ErrorCode);
            // The message whose lock was lost comes back, and its delivery count goes up from 1 to
            // 2.
            Assert.Equal(2, queue.Receive(Bus.Short).DeliveryCount);
        }

        [Fact]
        public void AbandonedPastMaxDeliveryCountIsDeadLettered()
        {
            var ns = Bus.Ns();
            var name = Env.Unique("q");
            // With maxDeliveryCount 2, the second abandon uses up the last delivery.
            ns.CreateQueue(name, maxDeliveryCount: 2);
            var queue = new ServiceBusQueueHelper(Bus.Conn, name);
            queue.Send("poison");
            queue.Receive(Bus.Short).Abandon();
            queue.Receive(Bus.Short).Abandon();
            // After two abandons the message is gone from the main queue, and the dead-letter
            // count shows where it went.
            Assert.Null(queue.Receive(Bus.Short));
            Assert.Equal(1, ns.QueueDeadLetterCount(name));
            // The dead-letter queue is read as a queue of its own, at the path that
            // FormatDeadLetterPath builds from the queue name.
            var dead = new DeadLetterQueueHelper(Bus.Conn, CommonServiceBusQueueHelper.FormatDeadLetterPath(name), false, false).ReceiveBatch(10, Bus.Short).Single();
            Assert.Equal(("poison", "MaxDeliveryCountExceeded"), (dead.Content, dead.Properties["DeadLetterReason"]));
        }

        [Fact]
        public void NamespaceCreateUpdateDelete()
        {
            var ns = Bus.Ns();
            var name = Env.Unique("q");
            // Called twice on one name: the first call creates the queue, and the second only
            // changes maxDeliveryCount.
            ns.CreateOrUpdateQueue(name, lockDuration: TimeSpan.FromSeconds(20));
            ns.CreateOrUpdateQueue(name, maxDeliveryCount: 3);
            var d = ns.GetQueue(name);
            // The 20-second lock duration from the first call is still there, so an update does
            // not reset settings that it leaves out.
            Assert.Equal((TimeSpan.FromSeconds(20), 3), (d.LockDuration, d.MaxDeliveryCount));
            Assert.StartsWith("SharedAccessSignature sr=", ns.GetQueueSasUri(name, ServiceBusConstants.PolicyNames.SendPolicy, TimeSpan.FromHours(1)));
            // An unknown policy gives null from GetQueueSasUri but an exception from
            // GetQueueSasToken; the two calls handle the same miss in different ways.
            Assert.Null(ns.GetQueueSasUri(name, "NoSuchPolicy", TimeSpan.FromHours(1)));
            Assert.Throws<AzureMessagingException>(() => ns.GetQueueSasToken(name, "NoSuchPolicy"));
            ns.DeleteQueue(name);
            // Deleting a queue that is already gone does not throw.
            ns.DeleteQueue(name);
            Assert.False(ns.QueueExists(name));
        }
    }

    public class TopicTests
    {
        [Fact]
        public void FilteredSubscriptionsAndScheduledCancel()
        {
            var ns = Bus.Ns();
            var topic = Env.Unique("t");
            ns.CreateTopic(topic);
            ns.CreateSubscription(topic, "all");
            // The subscription "alerts" gets only the messages whose "kind" property equals
            // 'alert'; "all" has no filter.
            ns.CreateSubscription(topic, "alerts", filter: "kind = 'alert'");
            var helper = new ServiceBusTopicHelper(Bus.Conn, topic);
            helper.Send("a", properties: new Dictionary<string, object> { ["kind"] = "alert" });
            helper.Send("i", properties: new Dictionary<string, object> { ["kind"] = "info" });
            // With peek-lock off, a receive takes the message off the subscription at once, so no
            // Complete is needed before the emptiness check.
            var alerts = new ServiceBusSubscriptionHelper(Bus.Conn, topic, "alerts", usePeekLockMode: false);
            Assert.Equal("a", alerts.Receive(Bus.Short).Content);
            // The info message never reached "alerts", and the alert message was taken by the
            // receive, so nothing is left.
            Assert.True(alerts.IsSubscriptionEmpty());
            Assert.False(new ServiceBusSubscriptionHelper(Bus.Conn, topic, "all").IsSubscriptionEmpty());

            // A message scheduled an hour ahead can still be peeked by its handle until it is
            // cancelled.
            var handle = helper.ScheduleMessage(new AzureServiceBusMessage("later"), TimeSpan.FromHours(1));
            Assert.Equal("later", helper.Peek(handle).Content);
            Assert.True(helper.CancelScheduledMessage(handle));
            // Only the first cancel finds the scheduled message; a second cancel on the same
            // handle returns false.
            Assert.False(helper.CancelScheduledMessage(handle));
        }
    }

    public class SessionTests
    {
        [Fact]
        public void SessionsKeepTheirMessagesStateAndLock()
        {
            var ns = Bus.Ns();
            var name = Env.Unique("q");
            ns.CreateQueue(name, requiresSession: true);
            var queue = new ServiceBusSessionedQueueHelper(Bus.Conn, name);
            queue.Send("a", sessionId: "s1");
            queue.Send("b", sessionId: "s2");
            queue.Send("c", sessionId: "s1");
            using (var s1 = queue.StartSession("s1", Bus.Short))
            {
                // A session receives only its own messages, in the order they were sent: "a" and
                // "c", without "b".
                Assert.Equal(new[] { "a", "c" }, s1.ReceiveBatch(10, Bus.Short).Select(m => m.Content));
                Assert.Null(s1.GetState());
                s1.SetState("half done");
                Assert.Equal("half done", s1.GetState());
                var until = s1.LockedUntilUtc;
                Thread.Sleep(20);
                s1.RenewLock();
                Assert.True(s1.LockedUntilUtc > until);
                // While s1 is held open, a second StartSession for s1 returns null instead of
                // waiting for the lock.
                Assert.Null(queue.StartSession("s1", Bus.Short));
                // Without a session id, the next session that has messages is handed out, here s2.
                using (var next = queue.StartSession(serverWaitTime: Bus.Short)) Assert.Equal("s2", next.SessionId);
            }
            // Reopening s1 after its dispose shows that the state set above is kept with the
            // session, and that "a" and "c" are not delivered again.
            using (var s1 = queue.StartSessionAsync("s1", Bus.Short).Result)
            {
                Assert.Equal("half done", s1.GetState());
                Assert.Null(s1.Receive(Bus.Short));
            }
        }

        /// <summary>
        /// RegisterSessionHandler takes this type, not an instance, so what the handler sees is
        /// kept in a static list. The list is locked because the callbacks may run on other threads
        /// than the test's.
        /// </summary>
        private class Handler : AzureServiceBusMessageSessionHandler
        {
            public static readonly List<string> Seen = new List<string>();
            public override void OnAzureServiceBusMessage(AzureServiceBusSession session, AzureServiceBusMessage message) { lock (Seen) Seen.Add(session.SessionId + ":" + message.Content); }
            public override void OnCloseAzureServiceBusSession(AzureServiceBusSession session) { lock (Seen) Seen.Add(session.SessionId + ":closed"); }
            public override void OnAzureServiceBusSessionLost(Exception exception) { }
        }

        [Fact]
        public void SessionHandlerGetsEachSessionInOrderAndAutoCompletes()
        {
            var ns = Bus.Ns();
            var name = Env.Unique("q");
            ns.CreateQueue(name, requiresSession: true);
            var queue = new ServiceBusSessionedQueueHelper(Bus.Conn, name);
            queue.Send("1", sessionId: "x");
            queue.Send("2", sessionId: "x");
            // With autoComplete on, every handled message is completed, which is why the queue
            // counts 0 once the handler has closed the session.
            queue.RegisterSessionHandler(typeof(Handler), 1, TimeSpan.FromMinutes(1), autoComplete: true, messageWaitTimeout: Bus.Short);
            // Waits for the close callback, which comes after both of the session's messages.
            Bus.WaitFor(() => { lock (Handler.Seen) return Handler.Seen.Contains("x:closed"); });
            Assert.Equal(new[] { "x:1", "x:2", "x:closed" }, Handler.Seen);
            queue.Close();
            Assert.Equal(0, ns.QueueMessageCount(name));
        }
    }

    public class EventHubTests
    {
        public class Forwarder : EventForwarder
        {
            /// <summary>
            /// Any event whose payload is "skip" is not forwarded to the queue.
            /// </summary>
            public override bool IsMessageValid(string payload, string publisherId, IDictionary<string, object> properties, CancellationToken cancellationToken) => payload != "skip";
        }

        [Fact]
        public void ForwarderCheckpointsFirstBatchThenWaitsForInterval()
        {
            var ns = Bus.Ns();
            var hub = Env.Unique("h");
            var queueName = Env.Unique("q");
            // A single partition makes one processor and one checkpoint file, partition "0".
            ns.CreateEventHubIfNotExists(hub, partitionCount: 1);
            ns.CreateQueue(queueName);
            // Events sent through this sender carry "dev1" as their publisher, which shows up as
            // the forwarded message's SessionId.
            var sender = ns.GetSenderFromPublisherId(hub, "dev1", TimeSpan.FromHours(1));
            sender.Send(new EventData(Encoding.UTF8.GetBytes("a")));
            sender.Send(new EventData(Encoding.UTF8.GetBytes("skip")));
            var queue = new ServiceBusQueueHelper(Bus.Conn, queueName);
            var factory = new EventForwarderFactory<Forwarder>(queue);
            // The host listens with the hub's ListenPolicy connection string in consumer group
            // "$Default", which is also a folder in the checkpoint path below.
            var host = new EventProcessorHost("h1", hub, "$Default", ns.GetEventHubConnectionString(hub, "ListenPolicy"), "UseDevelopmentStorage=true");
            host.RegisterEventProcessorFactoryAsync(factory).Wait();
            Assert.Equal(1, factory.ActiveEventProcessorCount);

            var first = queue.Receive(TimeSpan.FromSeconds(5));
            // The forwarded message takes its Id and its partition property from the event it came
            // from; here both are "0".
            Assert.Equal(("a", "dev1", "0", "0"), (first.Content, first.SessionId, first.Id, first.Properties[EventProcessorBase.MessagePartition]));
            // The checkpoint file sits under the root folder at namespace, hub, "$checkpoints",
            // consumer group and partition.
            var checkpoint = Path.Combine(Environment.GetEnvironmentVariable("SERVICEBUS_STUB_ROOT"), "testbus", hub, "$checkpoints", "$Default", "0");
            Bus.WaitFor(() => File.Exists(checkpoint));
            // The first batch held "a" and "skip", and the checkpoint is "1", so an event the
            // forwarder drops still counts toward the checkpoint.
            Assert.Equal("1", File.ReadAllText(checkpoint));

            sender.Send(new EventData(Encoding.UTF8.GetBytes("b")));
            Assert.Equal("b", queue.Receive(TimeSpan.FromSeconds(5)).Content);
            host.UnregisterAsync().Wait();
            // "b" was forwarded, but the checkpoint is still "1" even after unregistering, so the
            // later batch was not checkpointed within the interval.
            Assert.Equal("1", File.ReadAllText(checkpoint));
            Assert.Equal(0, factory.ActiveEventProcessorCount);
            // Nothing else reached the queue: "skip" was never forwarded.
            Assert.Null(queue.Receive(Bus.Short));
        }

        [Fact]
        public void RevokedPublisherCannotSend()
        {
            var ns = Bus.Ns();
            var hub = Env.Unique("h");
            ns.CreateEventHubIfNotExists(hub, 2);
            ns.RevokePublisher(hub, "dev");
            // A revoked publisher can still get a sender, but its send throws.
            Assert.Throws<PublisherRevokedException>(() => ns.GetSenderFromPublisherId(hub, "dev", TimeSpan.FromHours(1)).Send(new EventData(new byte[1])));
            ns.RestorePublisher(hub, "dev");
            ns.GetSenderFromPublisherId(hub, "dev", TimeSpan.FromHours(1)).Send(new EventData(new byte[1]));
            // Asking for a publisher token under a policy that does not exist is reported as a
            // missing entity.
            Assert.Throws<Microsoft.ServiceBus.Messaging.MessagingEntityNotFoundException>(() => ns.GetPublisherToken(hub, "dev", TimeSpan.FromHours(1), "Missing"));
        }
    }

    public class KeyVaultTests
    {
        /// <summary>
        /// Each call makes a new vault URL from a unique name, so secrets from one test never show
        /// up in another.
        /// </summary>
        private static AzureKeyVaultHelper Vault(AzureKeyVaultClient client = null) =>
            new AzureKeyVaultHelper($"https://{Env.Unique("kv")}.vault.azure.net", client ?? new AzureKeyVaultClient("app", "secret"));

        [Fact]
        public void SecretsSetReadListDelete()
        {
            var vault = Vault();
            // The D2 format makes the names s00 to s29, so "s07" below names the eighth secret.
            for (var i = 0; i < 30; i++) vault.AddOrUpdateSecret("s" + i.ToString("D2"), "v" + i);
            Assert.Equal("v7", vault.GetSecret("s07"));
            // Distinct makes the check about which names come back, whatever their order or number
            // of pages.
            Assert.Equal(30, vault.ListSecretNames().Distinct().Count());
            vault.DeleteSecret("s07");
            // Deleting a secret that is already gone does not throw.
            vault.DeleteSecret("s07");
            // A missing secret gives null from GetSecretAsync, but GetSecret throws a
            // SecretNotFound error with status 404.
            Assert.Null(vault.GetSecretAsync("s07").Result);
            var e = Assert.Throws<AzureKeyVaultClientException>(() => vault.GetSecret("s07"));
            Assert.Equal((AzureKeyVaultExceptionErrorCode.SecretNotFound.ToString(), System.Net.HttpStatusCode.NotFound), (e.ErrorCode, e.StatusCode));
            // A missing certificate is null too.
            Assert.Null(vault.GetCertificateAsync("none").Result);
        }

        [Fact]
        public void SignInFailureIsClientUnauthorized()
        {
            // The client gets a sign-in delegate that always fails with an MsalException, so every
            // vault call fails at sign-in.
            var vault = Vault(new AzureKeyVaultClient((a, r, s) => Task.FromException<string>(new MsalException("invalid_client", "bad secret"))));
            var e = Assert.Throws<AzureKeyVaultClientException>(() => vault.AddOrUpdateSecret("k", "v"));
            // The sign-in failure reaches the caller as a ClientUnauthorized error with status
            // 401, not as the MsalException itself.
            Assert.Equal((AzureKeyVaultExceptionErrorCode.ClientUnauthorized.ToString(), System.Net.HttpStatusCode.Unauthorized), (e.ErrorCode, e.StatusCode));
        }
    }
}
