using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LoggerInterface;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;

namespace AzureStorageHelpers
{
    public class ServiceBusNamespaceHelper
    {
        /// <summary>
        /// Used as the lock duration for new queues and subscriptions when none is given.
        /// </summary>
        private readonly TimeSpan DefaultLockDurationTime = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Used as the message lifetime for new queues, topics and subscriptions when none is
        /// given.
        /// </summary>
        private readonly TimeSpan DefaultTimeToLive = TimeSpan.FromDays(7);

        private NamespaceManager namespaceMgr = null;

        /// <summary>
        /// Holds event hub rule primary keys, keyed by hub and rule name. It is concurrent because
        /// the public event hub methods can be called from several threads on one helper.
        /// </summary>
        private ConcurrentDictionary<string, string> eventHubAuthRulesCache = new ConcurrentDictionary<string, string>();

        public ServiceBusNamespaceHelper(string connectionString)
        {
            namespaceMgr = NamespaceManager.CreateFromConnectionString(connectionString);
            string host = namespaceMgr.Address.Host;
            // The namespace name is the first label of the host. For example,
            // "mybus.servicebus.windows.net" gives "mybus".
            NamespaceName = host.Split('.').First();
        }
        public string NamespaceName { get; set; }
        #region QueueManagement

        public void CreateQueue(QueueDescription qDesc)
        {
            // Blocks on the async version. Every await beneath it uses ConfigureAwait(false), so
            // the continuation does not need the caller's synchronization context to finish.
            CreateQueueAsync(qDesc).GetAwaiter().GetResult();
        }

        public async Task CreateQueueAsync(QueueDescription qDesc)
        {
            try
            {
                await namespaceMgr.CreateQueueAsync(qDesc).ConfigureAwait(false);
            }
            catch (MessagingEntityAlreadyExistsException)
            {
                // Queue already exists. Don't throw error
            }
            catch (MessagingException e)
            {
                // Transient failures are rethrown as AzureStorageTransientErrorException so
                // callers can retry them. Every other messaging failure becomes
                // AzureMessagingException. Callers tell the two apart only by exception type.
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }

        /// <summary>
        ///  Creates a queue with given properties that allows partitioning of messages.
        /// </summary>
        /// <param name="queueName">The name of the queue</param>
        /// <param name="lockDuration">The Lock duration time span (default is 30 seconds).  Cannot exceed 5 minutes.</param>
        /// <param name="requiresSession">True if the queue requires Session, which supports first-in first-out (FIFO) support.</param>
        /// <param name="maxDeliveryCount">Maximum number of delivery attempts.</param>
        /// <param name="timeToLive">Default message time to live time span.  (Default is 7 days)</param>
        /// <param name="requiresDuplicateDetection">True if this queue requires duplicate detection</param>
        /// <param name="enableDeadLetteringOnMessageExpiration">True if TTL expired messages should be moved to DeadLetter queue.</param>
        /// <remarks>
        /// Partitioning benefits are set.
        /// If requiresSession=True, this queue requires either session/duplicate detection disabled/no sessions.
        /// See https://learn.microsoft.com/en-us/azure/service-bus-messaging/advanced-features-overview#chart-of-features-supported-by-the-basic-and-standard-tiers
        /// </remarks>
        public void CreateQueue(
            string queueName,
            TimeSpan? lockDuration = null,
            bool requiresSession = false,
            int maxDeliveryCount = 10,
            TimeSpan? timeToLive = null,
            bool requiresDuplicateDetection = true,
            bool enableDeadLetteringOnMessageExpiration = true)
        {
            // The synchronous overload always creates a partitioned queue; it does not let the
            // caller choose.
            CreateQueueAsync(
                queueName,
                lockDuration,
                requiresSession,
                maxDeliveryCount,
                timeToLive,
                requiresDuplicateDetection,
                enableDeadLetteringOnMessageExpiration,
                true)
                .GetAwaiter()
                .GetResult();
        }

        /// <summary>
        ///  Creates a queue with given properties
        /// </summary>
        /// <param name="queueName">The name of the queue</param>
        /// <param name="lockDuration">The Lock duration time span (default is 30 seconds).  Cannot exceed 5 minutes.</param>
        /// <param name="requiresSession">True if the queue requires Session, which supports first-in first-out (FIFO) support.</param>
        /// <param name="maxDeliveryCount">Maximum number of delivery attempts.</param>
        /// <param name="timeToLive">Default message time to live time span.  (Default is 7 days)</param>
        /// <param name="requiresDuplicateDetection">True if this queue requires duplicate detection</param>
        /// <param name="enableDeadLetteringOnMessageExpiration">True if TTL expired messages should be moved to DeadLetter queue.</param>
        /// <param name="enablePartitioning">True to enable message queue partitioning, benefits also defined with this setting.</param>
        /// <remarks>
        /// If enablePartitioning=True, the following benefits are provided to the user namespace:
        /// <list type="number">
        /// <item><description>Increased message capacity, 5GB with 16 partitions, 80GB with 16 partitions on premium, where only 2 and 80GB partitions are supported
        /// (see https://learn.microsoft.com/en-us/azure/service-bus-messaging/service-bus-quotas)</description></item>
        /// <item><description>Increased overall through-put, requests are handed to different brokers</description></item>
        /// <item><description>Higher availability, where applications can continue handling messaging operations uninterrupted, even during temporary outage of messaging broker</description></item>
        /// </list>
        /// If requiresSession=True, this queue requires either session/duplicate detection disabled/no partitions.
        /// See https://learn.microsoft.com/en-us/azure/service-bus-messaging/advanced-features-overview#chart-of-features-supported-by-the-basic-and-standard-tiers
        /// </remarks>
        public async Task CreateQueueAsync(
            string queueName,
            TimeSpan? lockDuration = null,
            bool requiresSession = false,
            int maxDeliveryCount = 10,
            TimeSpan? timeToLive = null,
            bool requiresDuplicateDetection = true,
            bool enableDeadLetteringOnMessageExpiration = true,
            bool enablePartitioning = true)
        {
            // Defaults for a new queue are a 5120 MB size cap, a 2 hour duplicate detection
            // window, a 30 second lock and a 7 day message lifetime. An explicit lockDuration or
            // timeToLive replaces the matching default.
            var queueDesc = new QueueDescription(queueName)
            {
                RequiresDuplicateDetection = requiresDuplicateDetection,
                DefaultMessageTimeToLive = timeToLive ?? DefaultTimeToLive,
                LockDuration = lockDuration ?? DefaultLockDurationTime,
                MaxSizeInMegabytes = 5120L,
                DuplicateDetectionHistoryTimeWindow = TimeSpan.FromHours(2),
                EnablePartitioning = enablePartitioning,
                RequiresSession = requiresSession,
                EnableDeadLetteringOnMessageExpiration = enableDeadLetteringOnMessageExpiration,
                MaxDeliveryCount = maxDeliveryCount
            };

            // Each call generates fresh random keys for the three policies. If the queue already
            // exists, the create is ignored, so the existing queue keeps its own policies and
            // keys.
            queueDesc.Authorization.Add(new SharedAccessAuthorizationRule(
                "SendPolicy",
                SharedAccessAuthorizationRule.GenerateRandomKey(),
                new[] { AccessRights.Send }));
            queueDesc.Authorization.Add(new SharedAccessAuthorizationRule(
                "ListenPolicy",
                SharedAccessAuthorizationRule.GenerateRandomKey(),
                new[] { AccessRights.Listen }));
            queueDesc.Authorization.Add(new SharedAccessAuthorizationRule(
                "ManagePolicy",
                SharedAccessAuthorizationRule.GenerateRandomKey(),
                new[] { AccessRights.Manage, AccessRights.Send, AccessRights.Listen }));

            // Creation goes through the description overload, which treats an existing queue as
            // success without changing it.
            await CreateQueueAsync(queueDesc).ConfigureAwait(false);
        }

        public void CreateOrUpdateQueue(
            string queueName,
            bool requiresSession = false,
            int maxDeliveryCount = 10,
            TimeSpan? timeToLive = null,
            TimeSpan? lockDuration = null,
            bool requiresDuplicateDetection = true,
            bool enableDeadLetteringOnMessageExpiration = true,
            bool enablePartitioning = true)
        {
            CreateOrUpdateQueueAsync(
                queueName,
                requiresSession,
                maxDeliveryCount,
                timeToLive,
                lockDuration,
                requiresDuplicateDetection,
                enableDeadLetteringOnMessageExpiration,
                enablePartitioning)
                .GetAwaiter()
                .GetResult();
        }

        public async Task CreateOrUpdateQueueAsync(
            string queueName,
            bool requiresSession = false,
            int maxDeliveryCount = 10,
            TimeSpan? timeToLive = null,
            TimeSpan? lockDuration = null,
            bool requiresDuplicateDetection = true,
            bool enableDeadLetteringOnMessageExpiration = true,
            bool enablePartitioning = true
            )
        {
            try
            {
                // The update starts from the current description, so a null lockDuration or
                // timeToLive keeps the queue's present values. Session, delivery count,
                // dead-lettering and duplicate detection are always overwritten with the
                // arguments. enablePartitioning only takes effect when the queue has to be
                // created.
                var queueDesc = await namespaceMgr.GetQueueAsync(queueName).ConfigureAwait(false);
                queueDesc.LockDuration = lockDuration ?? queueDesc.LockDuration;
                queueDesc.RequiresSession = requiresSession;
                queueDesc.MaxDeliveryCount = maxDeliveryCount;
                queueDesc.DefaultMessageTimeToLive = timeToLive ?? queueDesc.DefaultMessageTimeToLive;
                queueDesc.EnableDeadLetteringOnMessageExpiration = enableDeadLetteringOnMessageExpiration;
                queueDesc.RequiresDuplicateDetection = requiresDuplicateDetection;
                await namespaceMgr.UpdateQueueAsync(queueDesc).ConfigureAwait(false);
            }
            catch (MessagingEntityNotFoundException)
            {
                // Reached only when the queue does not exist; the new queue gets the defaults and
                // the three access policies.
                await CreateQueueAsync(
                    queueName,
                    lockDuration,
                    requiresSession,
                    maxDeliveryCount,
                    timeToLive,
                    requiresDuplicateDetection,
                    enableDeadLetteringOnMessageExpiration,
                    enablePartitioning)
                        .ConfigureAwait(false);
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }

        /// <summary>
        /// Create or update servicebus queue
        /// </summary>
        /// <param name="qDesc">The queue description for the queue.</param>
        /// <exception cref="AzureStorageTransientErrorException">Operation to Azure servicebus failed, but it can be retried</exception>
        /// <exception cref="AzureMessagingException">Failed operation, do not retry</exception>
        public void CreateOrUpdateQueue(QueueDescription qDesc)
        {
            try
            {
                // If another caller creates the queue between this check and the create,
                // CreateQueue ignores the already-exists error and this description is not
                // applied.
                if (!namespaceMgr.QueueExists(qDesc.Path))
                {
                    CreateQueue(qDesc);
                }
                else
                {
                    // The update sends this description as given, so its values replace the
                    // queue's current settings.
                    namespaceMgr.UpdateQueue(qDesc);
                }
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }

        public void DeleteQueue(string queueName)
        {
            DeleteQueueAsync(queueName).GetAwaiter().GetResult();
        }

        public async Task DeleteQueueAsync(string queueName)
        {
            try
            {
                await namespaceMgr.DeleteQueueAsync(queueName).ConfigureAwait(false);
            }
            catch (MessagingEntityNotFoundException)
            {
                // Queue not found, don't throw
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }

        public bool QueueExists(string queueName)
        {
            return namespaceMgr.QueueExists(queueName);
        }

        public long QueueDeadLetterCount(string queueName)
        {
            // GetQueue throws when the queue is missing. That exception is not converted here,
            // unlike in the create and delete methods.
            QueueDescription qDesc = namespaceMgr.GetQueue(queueName);
            return qDesc.MessageCountDetails.DeadLetterMessageCount;
        }

        public long QueueMessageCount(string queueName)
        {
            // MessageCount is taken from the description at the moment of the call and can change
            // right after.
            var qDesc = namespaceMgr.GetQueue(queueName);
            return qDesc.MessageCount;
        }

        public string GetQueueSasToken(string queueName, string policyName)
        {
            try
            {
                var q = namespaceMgr.GetQueue(queueName);
                if (!q.Authorization.TryGetSharedAccessAuthorizationRule(policyName, out var policy))
                {
                    throw new MessagingEntityNotFoundException($"Queue '{queueName}' doesn't have authorization rule '{policyName}' configured.");
                }
                // Returns a connection string that embeds the policy's primary key, not a
                // time-limited signature.
                return GetSasToken(queueName, policy);
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }

        #endregion
        #region TopicSubscriptionManagement

        public void CreateTopic(TopicDescription topicDesc)
        {
            try
            {
                namespaceMgr.CreateTopic(topicDesc);
            }
            catch (MessagingEntityAlreadyExistsException)
            {
                // An existing topic is left unchanged; this description is not applied to it.
                return;
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }

        public void CreateTopic(string topicName, TimeSpan? timeToLive = null)
        {
            // New topics get duplicate detection with a 2 hour window, a 5120 MB cap, batched
            // operations and partitioning. The message lifetime is 7 days unless timeToLive is
            // given.
            var topicDesc = new TopicDescription(topicName)
            {
                DefaultMessageTimeToLive = timeToLive ?? DefaultTimeToLive,
                RequiresDuplicateDetection = true,
                MaxSizeInMegabytes = 5120L,
                DuplicateDetectionHistoryTimeWindow = TimeSpan.FromHours(2),
                EnableBatchedOperations = true,
                EnablePartitioning = true
            };

            CreateTopic(topicDesc);
        }

        public void CreateOrUpdateTopic(string topicName, TimeSpan? timeToLive = null)
        {
            try
            {
                // Only the message lifetime is changed on an existing topic, and only when
                // timeToLive is given; otherwise the topic is written back as it is.
                var topicDesc = namespaceMgr.GetTopic(topicName);
                topicDesc.DefaultMessageTimeToLive = timeToLive ?? topicDesc.DefaultMessageTimeToLive;
                namespaceMgr.UpdateTopic(topicDesc);
            }
            catch (MessagingEntityNotFoundException)
            {
                CreateTopic(topicName, timeToLive);
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }

        public void CreateOrUpdateTopic(TopicDescription topicDesc)
        {
            try
            {
                // A topic created between this check and the create is ignored by CreateTopic, and
                // this description is then not applied.
                if (!namespaceMgr.TopicExists(topicDesc.Path))
                {
                    CreateTopic(topicDesc);
                }
                else
                {
                    namespaceMgr.UpdateTopic(topicDesc);
                }
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }
        public void DeleteTopic(string topicName)
        {
            try
            {
                namespaceMgr.DeleteTopic(topicName);
            }
            catch (MessagingEntityNotFoundException)
            {
                // Not found, don't throw
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }

        public bool TopicExists(string topicName)
        {
            return namespaceMgr.TopicExists(topicName);
        }

        public void CreateSubscription(SubscriptionDescription subsDesc, string filter = null)
        {
            try
            {
                // A non-null filter is used as a SQL filter expression for the subscription's
                // rule. With a null filter, the library's default rule applies to the new
                // subscription.
                if (filter != null)
                {
                    namespaceMgr.CreateSubscription(subsDesc, new SqlFilter(filter));
                }
                else
                {
                    namespaceMgr.CreateSubscription(subsDesc);
                }
            }
            catch (MessagingEntityAlreadyExistsException)
            {
                //Subscription already exists. Don't throw error
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }

        }
        public void CreateSubscription(
            string topicName,
            string subscriptionName,
            string filter = null,
            int maxDeliveryCount = 10,
            TimeSpan? lockDuration = null,
            bool requiresSession = false,
            TimeSpan? timeToLive = null,
            bool enableDeadLetteringOnMessageExpiration = true)
        {
            // New subscriptions are active and use batched operations. The lock defaults to 30
            // seconds and the lifetime to 7 days.
            var subsDesc = new SubscriptionDescription(topicName, subscriptionName)
            {
                EnableBatchedOperations = true,
                LockDuration = lockDuration ?? DefaultLockDurationTime,
                MaxDeliveryCount = maxDeliveryCount,
                RequiresSession = requiresSession,
                Status = EntityStatus.Active,
                EnableDeadLetteringOnMessageExpiration = enableDeadLetteringOnMessageExpiration,
                DefaultMessageTimeToLive = timeToLive ?? DefaultTimeToLive,
            };

            CreateSubscription(subsDesc, filter);
        }

        public void CreateOrUpdateSubscription(
            SubscriptionDescription subsDesc,
            string filter = null)
        {

            try
            {
                // The filter is used only when the subscription is created. Updating an existing
                // subscription leaves its rules as they are.
                if (!namespaceMgr.SubscriptionExists(subsDesc.TopicPath, subsDesc.Name))
                {
                    CreateSubscription(subsDesc, filter);
                }
                else
                {
                    namespaceMgr.UpdateSubscription(subsDesc);
                }
            }
            catch(MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }


        public void CreateOrUpdateSubscription(
            string topicName,
            string subscriptionName,
            string filter = null,
            int maxDeliveryCount = 10,
            TimeSpan? lockDuration = null,
            bool requiresSession = false,
            TimeSpan? timeToLive = null,
            bool enableDeadLetteringOnMessageExpiration = true)
        {
            try
            {
                // Existing subscriptions keep their rules, because the filter argument is not used
                // on this path. A null lockDuration or timeToLive keeps the current value.
                var subsDesk = namespaceMgr.GetSubscription(topicName, subscriptionName);
                subsDesk.MaxDeliveryCount = maxDeliveryCount;
                subsDesk.LockDuration = lockDuration ?? subsDesk.LockDuration;
                subsDesk.RequiresSession = requiresSession;
                subsDesk.DefaultMessageTimeToLive = timeToLive ?? subsDesk.DefaultMessageTimeToLive;
                subsDesk.EnableDeadLetteringOnMessageExpiration = enableDeadLetteringOnMessageExpiration;
                namespaceMgr.UpdateSubscription(subsDesk);
            }
            catch (MessagingEntityNotFoundException)
            {
                // Only a missing subscription is created here, with the filter and settings passed
                // in.
                CreateSubscription(topicName, subscriptionName, filter, maxDeliveryCount, lockDuration, requiresSession, timeToLive, enableDeadLetteringOnMessageExpiration);
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }

        }

        public void DeleteSubscription(string topicName, string subscriptionName)
        {
            try
            {
                namespaceMgr.DeleteSubscription(topicName, subscriptionName);
            }
            catch (MessagingEntityNotFoundException)
            {
                // Not found, don't throw
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }

        public bool SubscriptionExists(string topicName, string subscriptionName)
        {
            return namespaceMgr.SubscriptionExists(topicName, subscriptionName);
        }

        public long SubscriptionDeadLetterCount(string topicName, string subscriptionName)
        {
            SubscriptionDescription sDesc = namespaceMgr.GetSubscription(topicName, subscriptionName);
            return sDesc.MessageCountDetails.DeadLetterMessageCount;
        }


        #endregion

        public string GetQueueSasUri(string queueName, string policyName, TimeSpan expiryTimeout)
        {
            try
            {
                if (namespaceMgr.GetQueue(queueName).Authorization.TryGetSharedAccessAuthorizationRule(policyName, out var policy))
                {
                    return Microsoft.ServiceBus.SharedAccessSignatureTokenProvider.GetSharedAccessSignature(policy.KeyName, policy.PrimaryKey, string.Format(@"https://{0}/{1}", namespaceMgr.Address.Host.ToString().Trim('/'), queueName), expiryTimeout);
                }

                AzureStorageHelperLibrary.Trace.LogError(CallInfo.Site(), "Policy '{0}' not found for queue '{1}'.", policyName, queueName);
                // A missing policy is logged and returns null rather than throwing, so callers
                // must check for null.
                return null;
            }
            catch (MessagingException  e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }

        public QueueDescription GetQueue(string path)
        {
            return namespaceMgr.GetQueue(path);
        }

        public List<QueueDescription> GetQueues()
        {
            // ToList runs the whole listing now, so the call blocks until the service answers.
            return namespaceMgr.GetQueues().ToList();
        }

        public List<TopicDescription> GetTopics()
        {
            return namespaceMgr.GetTopics().ToList();
        }

        public List<SubscriptionDescription> GetSubscriptions(string topicPath)
        {
            return namespaceMgr.GetSubscriptions(topicPath).ToList();
        }

        /// <summary>
        /// Returns the service's task directly, so exceptions from it are not converted to this
        /// helper's exception types.
        /// </summary>
        public Task<IEnumerable<QueueDescription>> GetQueuesAsync()
        {
            return namespaceMgr.GetQueuesAsync();
        }

        public Task<IEnumerable<TopicDescription>> GetTopicsAsync()
        {
            return namespaceMgr.GetTopicsAsync();
        }

        public Task<IEnumerable<SubscriptionDescription>> GetSubscriptionsAsync(string topicPath)
        {
            return namespaceMgr.GetSubscriptionsAsync(topicPath);
        }

        #region EventHubManagement
        /// <summary>
        /// Synchronous method to create an event hub.   If the hub already exists, no exception is thrown.
        /// </summary>
        /// <param name="eventHubName">The name of the event hu to create or update</param>
        public void CreateEventHubIfNotExists(string eventHubName, int partitionCount = 32)
        {
            // The partition count defaults to 32 and applies only when the hub is created; an
            // existing hub keeps its own count.
            var ehd = new EventHubDescription(eventHubName);
            ehd.PartitionCount = partitionCount;

            // Add SAS authorization rules to Event Hub so it can be accessed by publisher and subscriber
            ehd.Authorization.Add(new SharedAccessAuthorizationRule("SendPolicy", SharedAccessAuthorizationRule.GenerateRandomKey(), new[] { AccessRights.Send }));
            // The hub gets separate send-only and listen-only policies with freshly generated
            // keys. The default rule name of the publisher methods below is "SendPolicy".
            ehd.Authorization.Add(new SharedAccessAuthorizationRule("ListenPolicy", SharedAccessAuthorizationRule.GenerateRandomKey(), new[] { AccessRights.Listen }));

            CreateEventHubIfNotExists(ehd);
        }

        /// <summary>
        /// Creates an event hub if the hub does not already exists.  Otherwise, no action is taken.
        /// </summary>
        /// <param name="eventHubDescription">The event hub description to create.</param>
        /// <returns>
        /// True if the hub was created, false if the hub already exists.
        /// </returns>
        public bool CreateEventHubIfNotExists(EventHubDescription eventHubDescription)
        {
            try
            {
                var wasCreated = false;
                // Create EventHub
                if (!namespaceMgr.EventHubExists(eventHubDescription.Path))
                {
                    AzureStorageHelperLibrary.Trace.LogInfo(CallInfo.Site(), $"Creating event hub '{eventHubDescription.Path}' in namespace " + $"'{namespaceMgr.Address}'.");
                    namespaceMgr.CreateEventHubIfNotExists(eventHubDescription);
                    wasCreated = true;
                }

                return wasCreated;
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }

        /// <summary>
        /// Creates or updates the specified event hub.  Update event hub is called even if the hub was created and is up to date.
        /// </summary>
        /// <param name="eventHubDescription">The event hub description to create</param>
        public void CreateOrUpdateEventHub(EventHubDescription eventHubDescription)
        {
            try
            {
                // Create or Update EventHub
                if (!CreateEventHubIfNotExists(eventHubDescription))
                {
                    AzureStorageHelperLibrary.Trace.LogInfo(CallInfo.Site(), $"Updating event hub '{eventHubDescription.Path}' in namespace " + $"'{namespaceMgr.Address}'.");
                    namespaceMgr.UpdateEventHub(eventHubDescription);
                }
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }

        /// <summary>
        /// Deletes an event hub if the hub exists.  
        /// </summary>
        /// <param name="eventHubName">Name of the event hub.</param>
        /// <remarks>If the event hub doesn't exist, an exception is not thrown.</remarks>
        public void DeleteEventHub(string eventHubName)
        {
            try
            {
                namespaceMgr.DeleteEventHub(eventHubName);
            }
            catch (MessagingEntityNotFoundException)
            {
                // Event hub was not found, don't throw an exception, but log it
                AzureStorageHelperLibrary.Trace.LogInfo(CallInfo.Site(), $"Event hub '{eventHubName}' was not found in '{namespaceMgr.Address}'.");
            }
            catch (MessagingException e)
            {
                if (e.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(e);
                }

                throw new AzureMessagingException(e);
            }
        }

        /// <summary>
        ///  Gets the connection string for the specified event hub with a connection key.
        /// </summary>
        /// <param name="eventHubName">The event hub in this namespace to retrieve the connection string for.</param>
        /// <param name="authRuleName">The Authorization rule name to use to create the connection string.</param>
        /// <returns>The service bus connection string for the event hub.</returns>
        public string GetEventHubConnectionString(string eventHubName, string authRuleName)
        {
            var eventHubPrimaryKey = GetEventHubAuthorizationRulePrimaryKey(eventHubName, authRuleName);
            // The connection string uses the namespace address with the hub's rule name and key.
            // The key comes from the cache described above.
            return ServiceBusConnectionStringBuilder.CreateUsingSharedAccessKey(namespaceMgr.Address, authRuleName, eventHubPrimaryKey);
        }

        /// <summary>
        /// Gets a publisher token for accessing an event hub for sending with a connection key.
        /// </summary>
        /// <param name="eventHubName">The event hub to create the publisher token for.</param>
        /// <param name="publisherId">The publisher ID to create the token for.</param>
        /// <param name="tokenValidity">The period in which the token is to be valid.</param>
        /// <param name="publisherAccessRuleName">The event hub access rule to be able to listen/send with this publisher token.</param>
        /// <returns>The publisher token.</returns>
        public string GetPublisherToken(string eventHubName, string publisherId, TimeSpan tokenValidity, string publisherAccessRuleName = "SendPolicy")
        {
            string eventHubPrimaryKey = GetEventHubAuthorizationRulePrimaryKey(eventHubName, publisherAccessRuleName);
            // The signature is limited to this hub and publisher, and lasts for tokenValidity. It
            // is signed with the named rule's primary key, which defaults to "SendPolicy".
            return SharedAccessSignatureTokenProvider.GetPublisherSharedAccessSignature(namespaceMgr.Address, eventHubName, publisherId, publisherAccessRuleName, eventHubPrimaryKey, tokenValidity);
        }

        /// <summary>
        /// Gets a publisher URI appropriate to send data to the event hub.
        /// </summary>
        /// <param name="eventHubName">The event hub to send data to.</param>
        /// <param name="publisherId">The publisher ID to create a connection string for.</param>
        /// <param name="tokenValidity">The period in which the token is to be valid.</param>
        /// <param name="publisherAccessRuleName">The event hub access rule to be able to listen/send with this publisher URI.</param>
        /// <returns>The publisher URI.</returns>
        public string GetPublisherUri(string eventHubName, string publisherId, TimeSpan tokenValidity, string publisherAccessRuleName = "SendPolicy")
        {
            var publisherToken = GetPublisherToken(eventHubName, publisherId, tokenValidity, publisherAccessRuleName);
            // Wraps a fresh publisher token in a connection string for the namespace, hub and
            // publisher.
            return ServiceBusConnectionStringBuilder.CreateUsingSharedAccessSignature(namespaceMgr.Address, eventHubName, publisherId, publisherToken);
        }
        
        /// <summary>
        /// Get an event hub sender to send messages with the specified publisher token.
        /// </summary>
        /// <param name="eventHubName">The event hub to get the sender for.</param>
        /// <param name="publisherId">The publisher ID to use to create the sender</param>
        /// <param name="publisherToken">The publisher token to use to create the sender</param>
        /// <returns>The event hub sender.</returns>
        /// <remarks>
        /// The publisher token contains the publisher ID as well as the namespace.  The namespace address
        /// is encoded in the URI passed in for the sender.  The publisher ID must be passed here as well
        /// in order to construct the event hub sender sender.
        /// </remarks>
        public EventHubSender GetSenderFromPublisherToken(string eventHubName, string publisherId, string publisherToken)
        {
            // The sender connects with the given token, so it stops working once the token expires
            // or the publisher is revoked.
            var senderConnectionString = ServiceBusConnectionStringBuilder.CreateUsingSharedAccessSignature(namespaceMgr.Address, eventHubName, publisherId, publisherToken);
            AzureStorageHelperLibrary.Trace.LogInfo(CallInfo.Site(), $"Creating event hub publisher for publisher ID '{publisherId}'.");
            return EventHubSender.CreateFromConnectionString(senderConnectionString);
        }

        /// <summary>
        /// Get a event hub sender to be able to send messages to an event hub.
        /// </summary>
        /// <param name="eventHubName">The event hub to connect to.</param>
        /// <param name="publisherId">The publisher ID to use to connect to the event hub.</param>
        /// <param name="validity">The duration of the token validity for this publisher.</param>
        /// <param name="publisherAccessRuleName">The event hub access rule to be able to listen/send with this sender</param>
        /// <returns>The event hub sender.</returns>
        public EventHubSender GetSenderFromPublisherId(string eventHubName, string publisherId, TimeSpan validity, string publisherAccessRuleName = "SendPolicy")
        {
            // Each call builds a new token and a new sender. Callers own the sender they get back.
            var publisherToken = GetPublisherToken(eventHubName, publisherId, validity, publisherAccessRuleName);
            return GetSenderFromPublisherToken(eventHubName, publisherId, publisherToken);
        }
        
        /// <summary>
        /// Revokes access to an event hub, if the hub supports/uses per publisher access policies.
        /// </summary>
        /// <param name="eventHubName">The event has to revoke access to.</param>
        /// <param name="publisherId">The publisher ID to revoke</param>
        /// <remarks>Use only when in Shared Access Authorization Policy mode.</remarks>
        public void RevokePublisher(string eventHubName, string publisherId)
        {
            // The publisher ID must match the one the token was issued for.
            namespaceMgr.RevokePublisher(eventHubName, publisherId);
        }

        /// <summary>
        /// Restores access to an event hub, if the hub supports/uses per publisher access policies
        /// </summary>
        /// <param name="eventHubName">The event has to restore access to.</param>
        /// <param name="publisherId">The publisher ID to restore</param>
        /// <remarks>Use only when in Shared Access Authorization Policy mode.</remarks>
        public void RestorePublisher(string eventHubName, string publisherId)
        {
            namespaceMgr.RestorePublisher(eventHubName, publisherId);
        }
        #endregion

        private string GetSasToken(string entityName, SharedAccessAuthorizationRule policy)
        {
            return $"Endpoint={namespaceMgr.Address.ToString()};SharedAccessKeyName={policy.KeyName};SharedAccessKey={policy.PrimaryKey};EntityPath={entityName}";
        }

        /// <summary>
        /// Gets the authorization rule primary key so that it can be used to create connection
        /// strings to access servicebus resources.
        /// </summary>
        /// <param name="eventHubName">The name of the event hub who owns the authorization rule</param>
        /// <param name="authRuleName">The authorization rule name to retrieve</param>
        /// <remarks>
        /// Note that caching is done so that successive calls here to retrieve the primary key will use the value cached.  This could
        /// cause a problem with primary key regeneration upon previous values being invalid in subsequent calls to retrieve the primary key. 
        /// </remarks>
        private string GetEventHubAuthorizationRulePrimaryKey(string eventHubName, string authRuleName)
        {
            // The cache key joins hub and rule name with a hyphen; for example, hub "orders" and
            // rule "SendPolicy" give "orders-SendPolicy".
            var key = eventHubName + "-" + authRuleName;

            // Results are cached for the lifetime of this helper, so after the first success the
            // key is returned without calling the service. If the rule's key is regenerated later,
            // this instance keeps returning the old value. GetOrAdd may run the factory more than
            // once under concurrent first calls, but only one result is stored. When the factory
            // throws, nothing is cached and the next call queries the service again.
            return eventHubAuthRulesCache.GetOrAdd(key, _ =>
            {
                // A missing rule raises MessagingEntityNotFoundException directly. The public
                // callers do not wrap it, so it reaches them unchanged rather than as
                // AzureMessagingException.
                if (!namespaceMgr.GetEventHub(eventHubName).Authorization.TryGetSharedAccessAuthorizationRule(authRuleName, out var authRule))
                {
                    var errMsg = $"Event hub '{eventHubName}' doesn't have authorization rule '{authRuleName}' configured.";
                    AzureStorageHelperLibrary.Trace.LogError(CallInfo.Site(), errMsg);
                    // Exception type is what is used when we do a GetEventHub, so it is inconsistent, but matches the type of the namespace manager.
                    throw new MessagingEntityNotFoundException(errMsg);
                }

                AzureStorageHelperLibrary.Trace.LogInfo(CallInfo.Site(), $"Caching primary key for authorization rule '{authRuleName}' configured on '{eventHubName}'.");
                return authRule.PrimaryKey;
            });
        }
    }
}
