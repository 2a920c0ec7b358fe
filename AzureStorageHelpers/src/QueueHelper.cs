/*
 * Wraps one Azure Storage queue and exposes creating and deleting it, counting or peeking its
 * messages, and adding, getting, updating and deleting messages. Every service call passes the
 * context from StorageHelperExtensions.GetOperationContext and rethrows a StorageException as
 * AzureStorageException. The name-based constructor builds a client through Initialize and then
 * resolves the queue by name. The SAS URI constructor builds the queue directly and leaves account
 * and queueClient null. Messages travel as AzureCloudQueueMessage wrappers, and DeleteMessage and
 * UpdateMessage hand the wrapper's Message back to the SDK, so that wrapper should come from a
 * DeQueue call.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AzureStorageHelpers
{
    public class QueueHelper
    {
        /// <summary>
        /// Set only by Initialize, so these two stay null when the SAS URI constructor is used.
        /// </summary>
        private CloudStorageAccount account;
        private CloudQueueClient queueClient;
        /// <summary>
        /// The queue that every instance method acts on; both constructors assign it.
        /// </summary>
        private CloudQueue cloudQueue;

        public QueueHelper(AzureCloudStorageAccount account, string queueName)
        {
            // Initialize must run first because GetQueueReference on the next line uses the
            // queueClient it sets.
            this.Initialize(account.SclCloudStorageAccount);
            // Getting a reference makes no service call, so the queue need not exist until Create
            // is called.
            this.cloudQueue = this.queueClient.GetQueueReference(queueName);
        }

        public QueueHelper(Uri queueSasUri)
        {
            // Authorization comes from the token in the URI, so each operation is limited to the
            // rights that token grants.
            this.cloudQueue = new CloudQueue(queueSasUri);
        }

        /// <summary>
        /// Static and independent of any instance: it creates its own client from the given
        /// account.
        /// </summary>
        public static List<string> ListQueues(string queueNamePrefix, AzureCloudStorageAccount account)
        {
            CloudQueueClient client = account.SclCloudStorageAccount.CreateCloudQueueClient();
            IEnumerable<CloudQueue> queues = null;
            try
            {
                // ToList forces the whole listing to be read inside the try, so storage errors
                // raised while enumerating are wrapped as well.
                queues = client.ListQueues(queueNamePrefix, QueueListingDetails.None, null, StorageHelperExtensions.GetOperationContext()).ToList();
            }
            catch(StorageException e)
            {
                throw new AzureStorageException(e);
            }

            // Returns only queue names; the list is empty when no queue matches the prefix.
            return queues.Select((e) => { return e.Name; }).ToList();
        }

        public int ApproximateMessageCount()
        {
            try
            {
                // The count is cached on the queue object, so it must be refreshed from the
                // service before the property is read.
                this.cloudQueue.FetchAttributes(null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }

            return this.cloudQueue.ApproximateMessageCount.Value;
        }

        public async Task<int> ApproximateMessageCountAsync()
        {
            try
            {
                // Same refresh as the synchronous version, awaited; the count is approximate
                // because other clients may change the queue meanwhile.
                await this.cloudQueue.FetchAttributesAsync(null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }

            return this.cloudQueue.ApproximateMessageCount.Value;
        }

        public bool IsQueueEmpty()
        {
            CloudQueueMessage peekedMessage = null;
            try
            {
                // Peeking neither hides nor removes the message; a null result means no message is
                // currently visible, so messages hidden by a recent get still make this report
                // empty.
                peekedMessage = this.cloudQueue.PeekMessage(null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }

            return peekedMessage == null;
        }

        public void Create()
        {
            try
            {
                // Safe to call repeatedly; the synchronous version drops the bool that says
                // whether the queue was newly created.
                this.cloudQueue.CreateIfNotExists(null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }
        }

        public async Task<bool> CreateAsync()
        {
            try
            {
                // Returns true only when this call created the queue, false when it already
                // existed.
                return await this.cloudQueue.CreateIfNotExistsAsync(null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }
        }

        public void Delete()
        {
            try
            {
                // Succeeds without error when the queue is already gone.
                this.cloudQueue.DeleteIfExists(null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }
        }

        public AzureCloudQueueMessage EnQueue(string content, TimeSpan? initialVisibilityDelay = null)
        {
            CloudQueueMessage message = new CloudQueueMessage(content);
            // The wrapper is built around the same message object that is then added.
            AzureCloudQueueMessage cloudQueueMessage = new AzureCloudQueueMessage(message);

            try
            {
                // The null time-to-live leaves the service default, and a null
                // initialVisibilityDelay makes the message visible at once; for example, a
                // 30-second delay hides it from DeQueue for 30 seconds.
                this.cloudQueue.AddMessage(message, null, initialVisibilityDelay, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }

            return cloudQueueMessage;
        }

        public async Task<AzureCloudQueueMessage> EnQueueAsync(string content, TimeSpan? initialVisibilityDelay = null)
        {
            CloudQueueMessage message = new CloudQueueMessage(content);
            AzureCloudQueueMessage cloudQueueMessage = new AzureCloudQueueMessage(message);

            try
            {
                // Same add as EnQueue, awaited, with the same time-to-live and delay handling.
                await this.cloudQueue.AddMessageAsync(message, null, initialVisibilityDelay, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }

            return cloudQueueMessage;
        }

        public AzureCloudQueueMessage DeQueue()
        {
            CloudQueueMessage message = null;
            try
            {
                // A null visibility timeout uses the service default; the message stays hidden for
                // that time and reappears unless DeleteMessage is called.
                message = this.cloudQueue.GetMessage(null, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }

            // The service returns no message when none is visible, and null is passed on to the
            // caller.
            if (message != null)
            {
                return new AzureCloudQueueMessage(message);
            }

            return null;
        }

        public AzureCloudQueueMessage DeQueue(TimeSpan visibilityTimeout)
        {
            CloudQueueMessage message = null;
            try
            {
                // For example, a 5-minute timeout hides the message from other readers for 5
                // minutes unless it is deleted or updated first.
                message = this.cloudQueue.GetMessage(visibilityTimeout, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }

            if (message != null)
            {
                return new AzureCloudQueueMessage(message);
            }

            return null;
        }

        public IEnumerable<AzureCloudQueueMessage> DeQueueMultipleMessages(int count, TimeSpan visibilityTimeout)
        {
            IEnumerable<CloudQueueMessage> messages = null;
            try
            {
                // The service may return fewer than count messages, or none, and caps how many one
                // call can fetch.
                messages = this.cloudQueue.GetMessages(count, visibilityTimeout, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }

            // Select is lazy, so new wrappers are built each time the result is enumerated.
            return messages.Select(m => new AzureCloudQueueMessage(m));
        }

        public async Task<IEnumerable<AzureCloudQueueMessage>> DeQueueMultipleMessagesAsync(int count, TimeSpan visibilityTimeout)
        {
            IEnumerable<CloudQueueMessage> messages = null;
            try
            {
                messages = await this.cloudQueue.GetMessagesAsync(count, visibilityTimeout, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }

            // Also lazy: wrappers are created when the caller enumerates, not inside this method.
            return messages.Select(m => new AzureCloudQueueMessage(m));
        }

        public void DeleteMessage(AzureCloudQueueMessage cloudQueueMessage)
        {
            try
            {
                // The SDK identifies the message by the id and pop receipt from the get that
                // returned it.
                this.cloudQueue.DeleteMessage(cloudQueueMessage.Message, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }
        }

        public async Task DeleteMessageAsync(AzureCloudQueueMessage cloudQueueMessage)
        {
            try
            {
                await this.cloudQueue.DeleteMessageAsync(cloudQueueMessage.Message, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }
        }

        public void UpdateMessage(AzureCloudQueueMessage cloudQueueMessage, TimeSpan visibilityTimeOut, bool updateContent)
        {
            // The visibility field is always updated; content is added only on request.
            MessageUpdateFields messageUpdateFields = MessageUpdateFields.Visibility;

            if (updateContent)
            {
                messageUpdateFields |= MessageUpdateFields.Content;
            }

            try
            {
                // For example, updateContent false with TimeSpan.Zero makes the message visible
                // again immediately without changing its text.
                this.cloudQueue.UpdateMessage(cloudQueueMessage.Message, visibilityTimeOut, messageUpdateFields, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }
        }

        public async Task UpdateMessageAsync(AzureCloudQueueMessage cloudQueueMessage, TimeSpan visibilityTimeOut, bool updateContent)
        {
            MessageUpdateFields messageUpdateFields = MessageUpdateFields.Visibility;

            if (updateContent)
            {
                messageUpdateFields |= MessageUpdateFields.Content;
            }

            try
            {
                // Same field selection as UpdateMessage, awaited.
                await this.cloudQueue.UpdateMessageAsync(cloudQueueMessage.Message, visibilityTimeOut, messageUpdateFields, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }
        }

        /// <summary>
        /// Stores the account and creates the client that the name-based constructor then uses to
        /// look up the queue.
        /// </summary>
        private void Initialize(CloudStorageAccount account)
        {
            this.account = account;
            this.queueClient = this.account.CreateCloudQueueClient();
        }
    }
}
