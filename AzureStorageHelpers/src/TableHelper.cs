using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Table.Queryable;
using Newtonsoft.Json;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Runs the table queries and batches of the library, and holds the row key rules and the per-type property caches.
    /// </summary>
    public class TableHelper
    {
        private const char DefaultRowKeySeparator = '_';

        // The context of the latest helper; entities that keep large strings in blobs find their account through it.
        private static AzureTableStorageContext currentContext;

        private readonly AzureCloudStorageAccount account;
        private readonly CloudTableClient tableClient;

        public TableHelper(AzureCloudStorageAccount account)
        {
            this.account = account;
            this.tableClient = account.SclCloudStorageAccount.CreateCloudTableClient();
            this.IsLoopback = this.tableClient.BaseUri.IsLoopback;
            IsLoopbackInt = this.IsLoopback;
            this.GetNewTableStorageContext();
        }

        public bool IsLoopback { get; private set; }

        /// <summary>
        /// Whether the latest helper talks to the storage emulator, whose shorter key limit the row key rules follow.
        /// </summary>
        internal static bool IsLoopbackInt { get; private set; }

        internal static readonly PropertyCache<Type, IEnumerable<PropertyInfo>> PublicPropertyCache =
            new PropertyCache<Type, IEnumerable<PropertyInfo>>(t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance).ToList());

        internal static readonly PropertyCache<Type, IEnumerable<PropertyInfo>> LargeStringPropertyCache =
            new PropertyCache<Type, IEnumerable<PropertyInfo>>(t => t.GetPublicProperties().Where(p => p.PropertyType == typeof(LargeString)).ToList());

        internal static readonly PropertyCache<Type, bool> UsesLargeStringCache = new PropertyCache<Type, bool>(t => t.GetLargeStringProperties().Any());

        internal static readonly PropertyCache<Type, char> RowKeySeparatorOverrideCache = new PropertyCache<Type, char>(
            t => ((RowKeySeparatorOverrideAttribute)t.GetCustomAttributes(typeof(RowKeySeparatorOverrideAttribute), false).SingleOrDefault())?.Separator ?? '\0');

        /// <summary>
        /// The [PrimaryKey] properties in ordinal order.
        /// </summary>
        internal static readonly PropertyCache<Type, IEnumerable<PrimaryKeyDescription>> PrimaryKeysPropertyCache = new PropertyCache<Type, IEnumerable<PrimaryKeyDescription>>(
            t => t.GetPublicProperties().Where(p => p.IsDefined(typeof(PrimaryKeyAttribute), false))
                  .Select(p => new PrimaryKeyDescription(p, p.GetCustomAttribute<PrimaryKeyAttribute>())).OrderBy(d => d.Ordinal).ToList());

        internal static char GetRowKeySeparator(Type entityType)
        {
            char separator = entityType.GetRowKeySeparatorOverride();
            return separator != '\0' ? separator : DefaultRowKeySeparator;
        }

        /// <summary>
        /// Row keys start with the kind of entity, so the rows of one kind sort together in a partition.
        /// </summary>
        internal static string GetRowKeyKindPrefix(string kindOfEntity)
        {
            return kindOfEntity + DefaultRowKeySeparator;
        }

        public static string GetRowKey(BaseTableServiceEntity entity)
        {
            return entity.CombinePrimaryKeyProperties();
        }

        internal static string GetConnectionStringFromContext()
        {
            return currentContext.GetConnectionString();
        }

        public AzureTableStorageContext GetNewTableStorageContext()
        {
            currentContext = new AzureTableStorageContext(this.tableClient, this.account);
            return currentContext;
        }

        public AzureTableStorageContext GetNewCleanupTableContext()
        {
            return this.GetNewTableStorageContext();
        }

        public IQueryable<TEntity> QueryEntities<TEntity>(string tableName) where TEntity : ITableEntity, new()
        {
            return this.tableClient.GetTableReference(tableName).CreateQuery<TEntity>();
        }

        /// <summary>
        /// Reads every matching row, at most the query's take count; entities read are tracked by the context when one is given.
        /// </summary>
        public IEnumerable<T> ExecuteQuery<T>(IQueryable<T> query, AzureTableStorageContext context = null)
        {
            var results = new List<T>();
            try
            {
                results.AddRange(query.AsTableQuery().Execute(null, StorageHelperExtensions.GetOperationContext()));
            }
            catch (StorageException se)
            {
                throw new AzureStorageException(se, query.Expression.ToString());
            }

            Track(results, context);
            return results;
        }

        /// <summary>
        /// Hands each segment to the callback until it returns false or the results end.
        /// </summary>
        public async Task ExecuteQueryAsync<T>(IQueryable<T> query, Func<IEnumerable<T>, bool> callback, AzureTableStorageContext context = null)
        {
            TableContinuationToken token = null;
            do
            {
                TableQuerySegment<T> segment;
                try
                {
                    segment = await query.AsTableQuery().ExecuteSegmentedAsync(token);
                }
                catch (StorageException se)
                {
                    throw new AzureStorageException(se, query.Expression.ToString());
                }

                Track(segment.Results, context);
                token = segment.ContinuationToken;
                if (!callback(segment.Results))
                {
                    break;
                }
            }
            while (token != null);
        }

        /// <summary>
        /// Reads one segment from the position the token names (null: the start) and hands it over with the token of
        /// the next one (null: no more).
        /// </summary>
        public async Task ExecuteTokenQueryAsync<T>(IQueryable<T> query, string token, Action<IEnumerable<T>, string> callback)
        {
            TableQuerySegment<T> segment;
            try
            {
                segment = await query.AsTableQuery().ExecuteSegmentedAsync(token == null ? null : JsonConvert.DeserializeObject<TableContinuationToken>(token));
            }
            catch (StorageException se)
            {
                throw new AzureStorageException(se, query.Expression.ToString());
            }

            callback(segment.Results, segment.ContinuationToken == null ? null : JsonConvert.SerializeObject(segment.ContinuationToken));
        }

        public void SetCleanupActivityComplete(string tableName, string partitionKey, string rowKey)
        {
            var update = new BaseTableServiceEntity.CleanupActivityStatusUpdate(partitionKey, rowKey)
            {
                CleanupActivityStatus = AzureStorageHelpers.CleanupActivityStatus.Complete.ToString(),
                ETag = "*",
            };

            try
            {
                this.tableClient.GetTableReference(tableName).Execute(TableOperation.Merge(update), null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException se)
            {
                throw new AzureStorageException(se);
            }
        }

        /// <summary>
        /// One batch: the updater entities merge under the ETag the context tracks for their row, the rest insert or merge.
        /// </summary>
        public static Task UpdateAndInsertOrMergeEntityAsync(string tableName, List<TableServiceEntity> entitiesToUpdate, List<TableServiceEntity> entitiesToInsertOrMerge, AzureTableStorageContext context)
        {
            var batch = UpdateBatch(entitiesToUpdate, context);
            entitiesToInsertOrMerge.ForEach(batch.InsertOrMerge);
            return ExecuteBatchAsync(tableName, batch, context);
        }

        /// <summary>
        /// As UpdateAndInsertOrMergeEntityAsync, but an entity that exists already fails the whole batch.
        /// </summary>
        public static Task UpdateAndInsertEntityAsync(string tableName, List<TableServiceEntity> entitiesToUpdate, List<TableServiceEntity> entitiesToInsert, AzureTableStorageContext context)
        {
            var batch = UpdateBatch(entitiesToUpdate, context);
            entitiesToInsert.ForEach(batch.Insert);
            return ExecuteBatchAsync(tableName, batch, context);
        }

        private static TableBatchOperation UpdateBatch(List<TableServiceEntity> entitiesToUpdate, AzureTableStorageContext context)
        {
            var batch = new TableBatchOperation();
            foreach (var e in entitiesToUpdate)
            {
                e.ETag = context.GetETag(e);
                batch.Merge(e);
            }

            return batch;
        }

        private static async Task ExecuteBatchAsync(string tableName, TableBatchOperation batch, AzureTableStorageContext context)
        {
            var table = context.GetTable(tableName);
            try
            {
                await table.CreateIfNotExistsAsync();
                var results = await table.ExecuteBatchAsync(batch);
                Track(results.Select(r => r.Result), context);
            }
            catch (StorageException se)
            {
                throw new AzureStorageException(se);
            }
        }

        private static void Track<T>(IEnumerable<T> results, AzureTableStorageContext context)
        {
            if (context != null)
            {
                foreach (var e in results.OfType<TableServiceEntity>())
                {
                    context.AttachTo(e);
                }
            }
        }
    }
}
