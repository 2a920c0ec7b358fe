using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AzureStorageHelpers
{
    /// <summary>
    /// The tenant whose partition the entities go to, and where each entity's table is.
    /// </summary>
    public abstract partial class TableCrudOperationsBase
    {
        protected readonly Func<TableServiceEntity, string> tableNameResolver;

        protected TableCrudOperationsBase(string tenantId, Func<TableServiceEntity, string> tableNameResolver)
        {
            this.TenantId = tenantId;
            this.tableNameResolver = tableNameResolver;
        }

        public string TenantId { get; }

        /// <summary>
        /// Called for each entity about to be inserted; the entities it returns are inserted in the same batch.
        /// None by default.
        /// </summary>
        protected virtual Task<IEnumerable<BaseTableServiceEntity>> InvokeInsertionCallbackAsync(BaseTableServiceEntity entity, AzureTableStorageContext context)
        {
            return Task.FromResult<IEnumerable<BaseTableServiceEntity>>(null);
        }
    }
}
