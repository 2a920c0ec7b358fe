// Uses the messaging, event-hub and key-vault helpers as a caller would, against the stand-ins
// (service bus data under SERVICEBUS_STUB_ROOT; the vault lives in memory).
using System;
using System.Linq;
using System.Text;
using System.Threading;
using AzureStorageHelpers;
using LoggerInterface;
using Microsoft.ServiceBus.Messaging;

/// <summary>
/// An empty subclass, passed as the type argument to EventTopicForwarderFactory below.
/// </summary>
class TelemetryForwarder : EventTopicForwarder { }

static class Program
{
    /// <summary>
    /// One connection string, holding the endpoint, the shared access key name and the key, given
    /// to every helper below.
    /// </summary>
    const string Bus = "Endpoint=sb://example.servicebus.windows.net/;SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=a2V5";

    static void Main()
    {
        // Runs before any helper is built and hands the library its logger.
        AzureStorageHelperLibrary.Initialize(new DummyLogger());
        Console.WriteLine("bus: " + (Environment.GetEnvironmentVariable("SERVICEBUS_STUB_ROOT") ?? "$TMP/servicebus-stub"));
        var ns = new ServiceBusNamespaceHelper(Bus);

        // A queue: send, receive, complete.
        ns.CreateQueue("orders");
        var orders = new ServiceBusQueueHelper(Bus, "orders");
        orders.Send("order 42", properties: new System.Collections.Generic.Dictionary<string, object> { ["priority"] = "high" });
        // Waits up to one second for the message. The print shows the priority property set on
        // send, the delivery count and the sequence number.
        var order = orders.Receive(TimeSpan.FromSeconds(1));
        Console.WriteLine($"queue: '{order.Content}' priority={order.Properties["priority"]} delivery={order.DeliveryCount} seq={order.SequenceNumber}");
        // Completing removes the message, so the queue reports empty on the next line.
        order.Complete();
        Console.WriteLine("queue empty after complete: " + orders.IsQueueEmpty());

        // A topic and a subscription.
        ns.CreateTopic("news");
        ns.CreateSubscription("news", "all");
        new ServiceBusTopicHelper(Bus, "news").Send("headline");
        var all = new ServiceBusSubscriptionHelper(Bus, "news", "all");
        var news = all.Receive(TimeSpan.FromSeconds(1));
        Console.WriteLine($"subscription: '{news.Content}'");
        news.Complete();

        // A session with state.
        ns.CreateQueue("jobs", requiresSession: true);
        var jobs = new ServiceBusSessionedQueueHelper(Bus, "jobs");
        // Both messages share session job-1, so the session started below can receive both in one
        // batch.
        jobs.Send("step 1", sessionId: "job-1");
        jobs.Send("step 2", sessionId: "job-1");
        // The state set on the session is read back by GetState in the same print.
        using (var session = jobs.StartSession())
        {
            session.SetState("running");
            var steps = session.ReceiveBatch(10, TimeSpan.FromSeconds(1));
            Console.WriteLine($"session {session.SessionId}: {string.Join(", ", steps.Select(s => s.Content))}; state '{session.GetState()}'");
            steps.ForEach(s => s.Complete());
        }

        // A dead-lettered message read back.
        orders.Send("order ???");
        // Dead-letters the message with a reason and a description; both come back as the
        // DeadLetterReason and DeadLetterErrorDescription properties.
        orders.Receive(TimeSpan.FromSeconds(1)).DeadLetter("Unparsable", "no order number");
        var dead = new DeadLetterQueueHelper(Bus, CommonServiceBusQueueHelper.FormatDeadLetterPath("orders"), true, false).Receive(TimeSpan.FromSeconds(1));
        Console.WriteLine($"dead letter: '{dead.Content}' reason={dead.Properties["DeadLetterReason"]} ({dead.Properties["DeadLetterErrorDescription"]}); orders dead-letter count now {ns.QueueDeadLetterCount("orders")}");
        dead.Complete();

        // An event forwarded from an event hub to a topic, one session per publisher.
        ns.CreateEventHubIfNotExists("telemetry", partitionCount: 2);
        ns.CreateTopic("telemetry-out");
        ns.CreateSubscription("telemetry-out", "devices", requiresSession: true);
        // Listens on the hub's $Default consumer group with the ListenPolicy connection string.
        var host = new EventProcessorHost("host-1", "telemetry", "$Default", ns.GetEventHubConnectionString("telemetry", "ListenPolicy"), "UseDevelopmentStorage=true");
        var factory = new EventTopicForwarderFactory<TelemetryForwarder>(new ServiceBusTopicHelper(Bus, "telemetry-out"));
        // Blocks until the registration finishes.
        host.RegisterEventProcessorFactoryAsync(factory).Wait();
        // Sends as publisher device-7 with a sender valid for one hour. The session on
        // telemetry-out is then started below under the same id.
        ns.GetSenderFromPublisherId("telemetry", "device-7", TimeSpan.FromHours(1)).Send(new EventData(Encoding.UTF8.GetBytes("temperature=21")));
        using (var device = new ServiceBusSessionedSubscriptionHelper(Bus, "telemetry-out", "devices").StartSession("device-7", TimeSpan.FromSeconds(5)))
        {
            var forwarded = device.Receive(TimeSpan.FromSeconds(5));
            // The printed id is labeled as the event's offset, and the partition comes from the
            // MessagePartition property.
            Console.WriteLine($"forwarded: '{forwarded.Content}' session={forwarded.SessionId} id(offset)={forwarded.Id} partition={forwarded.Properties[EventProcessorBase.MessagePartition]}");
            forwarded.Complete();
        }
        host.UnregisterAsync().Wait();
        // After unregistering, the count shows how many processors the factory still holds.
        Console.WriteLine("active processors after unregister: " + factory.ActiveEventProcessorCount);

        // A secret set and read from the vault.
        var vault = new AzureKeyVaultHelper("https://example-vault.vault.azure.net", new AzureKeyVaultClient("example-app", "app-secret"));
        vault.AddOrUpdateSecret("db-password", "s3cret");
        Console.WriteLine($"vault: db-password='{vault.GetSecret("db-password")}', names: {string.Join(", ", vault.ListSecretNames())}");
        vault.DeleteSecret("db-password");
        // After the delete, a missing result prints (none) through ?. and ??.
        Console.WriteLine("after delete: " + (vault.GetSecretAsync("db-password").Result?.Value ?? "(none)"));
    }
}
