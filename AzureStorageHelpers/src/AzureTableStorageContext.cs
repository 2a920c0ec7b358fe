using LoggerInterface;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Tracks entities by key together with the ETag seen when each was attached; the entity
    /// objects themselves are not kept.
    /// </summary>
    public class AzureTableStorageContext
    {
        private AzureCloudStorageAccount azureStorageAccount;
        private Dictionary<string, string> entityTrackingTable = new Dictionary<string, string>();

        public AzureTableStorageContext()
        {
        }

        internal AzureTableStorageContext(CloudTableClient tableClient, AzureCloudStorageAccount account)
        {
            TableClient = tableClient;
            azureStorageAccount = account;
        }

        internal CloudTableClient TableClient { get; private set; }

        public static void ReAttach(TableServiceEntity entity, AzureTableStorageContext oldContext, AzureTableStorageContext newContext)
        {
            // A missing or wildcard "*" ETag cannot be used for versioning, so it is asserted
            // against before moving the entity.
            AzureStorageHelperLibrary.Trace.Assert(CallInfo.Site(), (!String.IsNullOrEmpty(entity.ETag)) && (entity.ETag != "*"),
                               "ETag not set to valid value on entity being attached. If this is a projection query then please project out the ETag too.");
            // Attaching before detaching means the entity is never untracked in both contexts at
            // once.
            newContext.AttachTo(entity);
            oldContext.Detach(entity);
        }

        /// <summary>
        /// Copies overwrite entries with the same key in the new context; the old context ends up
        /// empty.
        /// </summary>
        public static void ReAttachAll(AzureTableStorageContext oldContext, AzureTableStorageContext newContext)
        {
            // Move all the tracked entities into the new context
            foreach (var kvp in oldContext.entityTrackingTable)
            {
                newContext.entityTrackingTable[kvp.Key] = kvp.Value;
            }
            // Clear out the old content
            oldContext.entityTrackingTable.Clear();
        }

        public static void Attach(TableServiceEntity entity, AzureTableStorageContext context)
        {
            context.AttachTo(entity);
        }

        public CloudTable GetTable(string tableName)
        {
            return TableClient.GetTableReference(tableName);
        }

        public string GetETag(TableServiceEntity entity)
        {
            string eTag;
            string trackingId = GetTrackingId(entity);
            // An untracked entity throws instead of returning null, so callers must attach first.
            if (!entityTrackingTable.TryGetValue(trackingId, out eTag))
            {
                throw new NotImplementedException("GetETag: Context not tracking entity.");
            }
            return eTag;
        }

        public void AttachTo(TableServiceEntity entity)
        {
            string trackingId = GetTrackingId(entity);
            // Don't need to note what the entity is, only note the fact that we are actually tracking this item.
            entityTrackingTable[trackingId] = entity.ETag;
        }

        /// <summary>
        /// Only replaces the stored ETag of an entity already tracked, after a write has produced a
        /// new one.
        /// </summary>
        public void Refresh(TableServiceEntity entity)
        {
            AzureStorageHelperLibrary.Trace.Assert(CallInfo.Site(), (!String.IsNullOrEmpty(entity.ETag)) && (entity.ETag != "*"),
                               "ETag not set to valid value on entity being attached.");
            string trackingId = GetTrackingId(entity);
            // An untracked entity is asserted against, yet the assignment below still adds it.
            AzureStorageHelperLibrary.Trace.Assert(CallInfo.Site(), entityTrackingTable.ContainsKey(trackingId), "Context should be tracking the entity the is being refreshed.");
            // Don't need to note what the entity is, only note the fact that we are actually tracking this item.
            // Update the 'cached' etag for the entity.
            entityTrackingTable[trackingId] = entity.ETag;
        }

        internal string GetConnectionString()
        {
            return azureStorageAccount.ToConnectionString();
        }

        internal void AttachTo(Microsoft.WindowsAzure.Storage.Table.DynamicTableEntity entity)
        {
            string trackingId = GetTrackingId(entity);
            // Don't need to note what the entity is, only note the fact that we are actually tracking this item.
            // Note: The associated eTag is being saved at a point in time. This will be used when determining what 'has
            // changed' in the context.
            entityTrackingTable[trackingId] = entity.ETag;
        }

        /// <summary>
        /// Removing an untracked entity is reported through an assert rather than thrown.
        /// </summary>
        internal void Detach(TableServiceEntity entity)
        {
            string trackingId = GetTrackingId(entity);
            if (!entityTrackingTable.Remove(trackingId))
            {
                AzureStorageHelperLibrary.Trace.Assert(CallInfo.Site(), false, "Context is not tracking the entity being detached.");
            }
        }

        private string GetTrackingId(TableServiceEntity entity)
        {
            AzureStorageHelperLibrary.Trace.Assert(CallInfo.Site(), (!String.IsNullOrEmpty(entity.PartitionKey)) && (!String.IsNullOrEmpty(entity.RowKey)), "Entity Partition/RowKey not set.");
            // Keys are joined with no separator, so ("ab","c") and ("a","bc") give the same id
            // "abc" and share an entry.
            return entity.PartitionKey + entity.RowKey;
        }

        private string GetTrackingId(Microsoft.WindowsAzure.Storage.Table.DynamicTableEntity entity)
        {
            AzureStorageHelperLibrary.Trace.Assert(CallInfo.Site(), (!String.IsNullOrEmpty(entity.PartitionKey)) && (!String.IsNullOrEmpty(entity.RowKey)), "Entity Partition/RowKey not set.");
            return entity.PartitionKey + entity.RowKey;
        }
    }
}
