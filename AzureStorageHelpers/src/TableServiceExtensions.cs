/*
 * Builds LINQ filter expressions for table queries: rows of one partition, or rows of one
 * partition whose row key falls in the key range of one entity kind.
 */
using System;
using System.Linq.Expressions;

namespace AzureStorageHelpers
{
    public static class TableServiceExtensions
    {
        public static Expression<Func<TEntity, bool>> FilterByPartitionId<TEntity>(string partitionKey) where TEntity : TableServiceEntity
        {
            return e => e.PartitionKey == partitionKey;
        }

        /// <summary>
        /// The rows of the partition whose row key has the kind prefix of TEntity.
        /// </summary>
        public static Expression<Func<TEntity, bool>> FilterByPartitionIdAndEntityType<TEntity>(string partitionKey) where TEntity : BaseTableServiceEntity, new()
        {
            // A new TEntity is made only to read its KindOfEntity.
            string from = TableHelper.GetRowKeyKindPrefix(new TEntity().KindOfEntity);
            string to = from + char.MaxValue;
            return e => e.PartitionKey == partitionKey && string.CompareOrdinal(e.RowKey, from) >= 0 && string.CompareOrdinal(e.RowKey, to) < 0;
        }
    }
}
