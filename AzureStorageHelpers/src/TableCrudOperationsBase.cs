/*
 * Writes one batch of changes to a single table partition: a list of entities to update plus a
 * list to insert, or insert-or-merge, passed together to TableHelper. Before the write, each
 * entity to insert gets the tenant as its PartitionKey and a row key from TableHelper.GetRowKey.
 * Its insertion callback may return further entities, which go into the same TableHelper call.
 * Trace.DebugAssert checks then state the rules callers must keep: entities to update carry
 * UpdaterEntityAttribute, and every entity shares one table and one partition. The two methods
 * differ in which TableHelper operation they call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using LoggerInterface;
using Microsoft.WindowsAzure.Storage.Table;
using static AzureStorageHelpers.AzureStorageHelperLibrary;

namespace AzureStorageHelpers
{
    public abstract partial class TableCrudOperationsBase
    {
        /// <summary>
        /// Update and insert/merge
        /// </summary>
        public async Task UpdateAndInsertOrMergeEntityAsync<TEntity>(AzureTableStorageContext context, List<TEntity> entityToUpdate,
            List<BaseTableServiceEntity> entityToInsertOrMerge) where TEntity : TableServiceEntity
        {
            // Nothing is written when both lists are empty. Returning here also lets the table
            // name lookup below call First without an empty sequence.
            if (entityToUpdate.Count == 0 && entityToInsertOrMerge.Count == 0)
            {
                return;
            }

            // Collects the entities returned by insertion callbacks. They are later sent with the
            // caller's inserts and placed ahead of them in the list.
            var addnlEntitiesToInsert = new List<BaseTableServiceEntity>();
            await entityToInsertOrMerge.ForEachAsync(async e =>
            {
                // Any keys the caller set are overwritten in place, so the caller's objects keep
                // the tenant partition and the generated row key after this call. The keys are set
                // before the callback sees the entity and before the partition checks below
                // compare them.
                e.PartitionKey = TenantId;
                e.RowKey = TableHelper.GetRowKey(e);

                // A null result means the callback adds no entities.
                var extraEntities = await this.InvokeInsertionCallbackAsync(e, context);
                if (extraEntities != null)
                {
                    addnlEntitiesToInsert.AddRange(extraEntities);
                }
            });

            // TrueForAll returns true on an empty list without running its lambda, so none of
            // these checks calls First on an empty list.
            Trace.DebugAssert(CallInfo.Site(), entityToUpdate.TrueForAll(e => e.GetType().IsDefined(typeof(UpdaterEntityAttribute))),
                "All entities to update must be have {0} attribute set. Please don't get lazy and go define an updater entity.",
                typeof(UpdaterEntityAttribute).ToString());

            // Each entity is compared only with the first entity of its own list; agreement
            // between the lists is checked separately below.
            Trace.DebugAssert(CallInfo.Site(), entityToUpdate.TrueForAll(e => tableNameResolver(entityToUpdate.First()) == tableNameResolver(e) && entityToUpdate.First().PartitionKey == e.PartitionKey),
                "All entities to update must reside in the same table and partition.");

            Trace.DebugAssert(CallInfo.Site(), entityToInsertOrMerge.TrueForAll(e => tableNameResolver(entityToInsertOrMerge.First()) == tableNameResolver(e) && entityToInsertOrMerge.First().PartitionKey == e.PartitionKey),
                "All entities to insert or merge must reside in the same table and partition.");

            Trace.DebugAssert(CallInfo.Site(), addnlEntitiesToInsert.TrueForAll(e => tableNameResolver(addnlEntitiesToInsert.First()) == tableNameResolver(e) && addnlEntitiesToInsert.First().PartitionKey == e.PartitionKey),
                "All entities to insert must reside in the same table and partition.");

            // Both lists need entries before their first elements can be compared.
            if (entityToUpdate.Count > 0 && entityToInsertOrMerge.Count > 0)
            {
                Trace.DebugAssert(CallInfo.Site(), tableNameResolver(entityToUpdate.First()) == tableNameResolver(entityToInsertOrMerge.First()) &&
                            entityToUpdate.First().PartitionKey == entityToInsertOrMerge.First().PartitionKey,
                            "Entities to update/insert/merge must reside in the same table and partition.");
            }

            // Extra entities come only from callbacks on entityToInsertOrMerge, so when there are
            // any, that list is non-empty and its First below has an element.
            if (addnlEntitiesToInsert.Count > 0)
            {
                Trace.DebugAssert(CallInfo.Site(), tableNameResolver(addnlEntitiesToInsert.First()) == tableNameResolver(entityToInsertOrMerge.First()) &&
                            addnlEntitiesToInsert.First().PartitionKey == entityToInsertOrMerge.First().PartitionKey,
                            "Entities to update/insert/merge  must reside in the same table and partition.");
            }

            // Picks the table from the first entity to update, falling back to the first entity to
            // insert when there are none to update. The early return guarantees at least one list
            // is non-empty, so the two lists together have a first entity.
            var tableName = tableNameResolver(((IEnumerable<TableServiceEntity>)entityToUpdate).Concat(entityToInsertOrMerge).First());

            // The final insert list is the callback extras followed by the caller's entities. For
            // example, two inserts whose callbacks return one extra give three entities, with the
            // extra first.
            addnlEntitiesToInsert.AddRange(entityToInsertOrMerge);
            await TableHelper.UpdateAndInsertOrMergeEntityAsync(tableName,
                entityToUpdate.ConvertAll(e => (TableServiceEntity)e),
                addnlEntitiesToInsert.ConvertAll(e => (TableServiceEntity)e),
                context);
        }

        /// <summary>
        /// Update and insert
        /// </summary>
        public async Task UpdateAndInsertEntityAsync<TEntity>(AzureTableStorageContext context, List<TEntity> entityToUpdate,
            List<BaseTableServiceEntity> entityToInsert) where TEntity : TableServiceEntity
        {
            // Same empty-input rule as the method above, with plain inserts instead of
            // insert-or-merge.
            if (entityToUpdate.Count == 0 && entityToInsert.Count == 0)
            {
                return;
            }

            var addnlEntitiesToInsert = new List<BaseTableServiceEntity>();
            await entityToInsert.ForEachAsync(async e =>
            {
                // As above, keys are assigned before the callback and before the partition checks,
                // and the caller's objects are changed in place.
                e.PartitionKey = TenantId;
                e.RowKey = TableHelper.GetRowKey(e);

                var extraEntities = await this.InvokeInsertionCallbackAsync(e, context);
                if (extraEntities != null)
                {
                    addnlEntitiesToInsert.AddRange(extraEntities);
                }
            });

            Trace.DebugAssert(CallInfo.Site(), entityToUpdate.TrueForAll(e => e.GetType().IsDefined(typeof(UpdaterEntityAttribute))),
                "All entities to update must be have {0} attribute set. Please don't get lazy and go define an updater entity.",
                typeof(UpdaterEntityAttribute).ToString());

            Trace.DebugAssert(CallInfo.Site(), entityToUpdate.TrueForAll(e => tableNameResolver(entityToUpdate.First()) == tableNameResolver(e) && entityToUpdate.First().PartitionKey == e.PartitionKey),
                "All entities to update must reside in the same table and partition.");

            Trace.DebugAssert(CallInfo.Site(), entityToInsert.TrueForAll(e => tableNameResolver(entityToInsert.First()) == tableNameResolver(e) && entityToInsert.First().PartitionKey == e.PartitionKey),
                "All entities to insert must reside in the same table and partition.");

            Trace.DebugAssert(CallInfo.Site(), addnlEntitiesToInsert.TrueForAll(e => tableNameResolver(addnlEntitiesToInsert.First()) == tableNameResolver(e) && addnlEntitiesToInsert.First().PartitionKey == e.PartitionKey),
                "All entities to insert must reside in the same table and partition.");

            if (entityToUpdate.Count > 0 && entityToInsert.Count > 0)
            {
                Trace.DebugAssert(CallInfo.Site(), tableNameResolver(entityToUpdate.First()) == tableNameResolver(entityToInsert.First()) &&
                            entityToUpdate.First().PartitionKey == entityToInsert.First().PartitionKey,
                            "Entities to update/insert must reside in the same table and partition.");
            }

            // Non-empty extras imply a non-empty entityToInsert, since only its callbacks produce
            // them.
            if (addnlEntitiesToInsert.Count > 0)
            {
                Trace.DebugAssert(CallInfo.Site(), tableNameResolver(addnlEntitiesToInsert.First()) == tableNameResolver(entityToInsert.First()) &&
                            addnlEntitiesToInsert.First().PartitionKey == entityToInsert.First().PartitionKey,
                            "Entities to update/insert must reside in the same table and partition.");
            }

            // Picks the table from the first entity to update, falling back to the first entity to
            // insert when there are none to update. The early return guarantees at least one list
            // is non-empty, so the two lists together have a first entity.
            var tableName = tableNameResolver(((IEnumerable<TableServiceEntity>)entityToUpdate).Concat(entityToInsert).First());

            // The callback extras come first in the insert list, followed by the caller's
            // entities.
            addnlEntitiesToInsert.AddRange(entityToInsert);
            await TableHelper.UpdateAndInsertEntityAsync(tableName,
                entityToUpdate.ConvertAll(e => (TableServiceEntity)e),
                addnlEntitiesToInsert.ConvertAll(e => (TableServiceEntity)e),
                context);
        }
    }
}
