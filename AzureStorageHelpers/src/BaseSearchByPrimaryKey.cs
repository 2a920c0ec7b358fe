using System;
using System.Linq.Expressions;

namespace AzureStorageHelpers
{
    /// <summary>
    /// A search whose [PrimaryKey] properties are the leading keys of TEntity: it finds the rows whose key starts
    /// with the key they make.
    /// </summary>
    public abstract class BaseSearchByPrimaryKey<TEntity> : IEntityKind where TEntity : TableServiceEntity
    {
        public abstract string KindOfEntity { get; set; }

        public Expression<Func<TEntity, bool>> QueryExpression
        {
            get
            {
                string from = this.CombinePrimaryKeyProperties();
                string to = from + char.MaxValue;
                return e => string.CompareOrdinal(e.RowKey, from) >= 0 && string.CompareOrdinal(e.RowKey, to) < 0;
            }
        }
    }

    /// <summary>
    /// Pages through one kind of entity: it finds the rows of the kind whose key sorts after the key its
    /// [PrimaryKey] properties make.
    /// </summary>
    public abstract class BaseFetchAfterPrimaryKey<TEntity> : IEntityKind where TEntity : TableServiceEntity
    {
        public abstract string KindOfEntity { get; set; }

        public Expression<Func<TEntity, bool>> QueryExpression
        {
            get
            {
                string after = this.CombinePrimaryKeyProperties();
                string end = TableHelper.GetRowKeyKindPrefix(this.KindOfEntity) + char.MaxValue;
                return e => string.CompareOrdinal(e.RowKey, after) > 0 && string.CompareOrdinal(e.RowKey, end) < 0;
            }
        }
    }
}
