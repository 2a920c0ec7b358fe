namespace AzureStorageHelpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using LoggerInterface;
    using static AzureStorageHelperLibrary;

    using global::Microsoft.WindowsAzure.Storage.Table;
    using global::Microsoft.WindowsAzure.Storage.Table.Queryable;

    /// <summary>
    /// Builds a filtered query for one partition and entity type and runs it in several forms.
    /// Where(), Lookup() and WithResolver() change this instance and return it for chaining. Every
    /// run calls FinalizeQuery() again, so the stored filters are applied afresh each time.
    /// </summary>
    public class QueryExecutor<TEntity>
        where TEntity : BaseTableServiceEntity, ITableEntity, new()
    {
        private TableHelper tableHelper;
        private string partitionKey;
        private Func<Type, string> tableNameResolver;
        private Expression<Func<TEntity, bool>> whereClause;
        private bool primaryKeyBasedFilterApplied;
        private bool rowKeyLookupFilterApplied;
        private EntityResolver<TEntity> resolver;
        private bool isLoopback;

        public QueryExecutor(TableHelper tableHelper, string partitionKey, Func<Type, string> tableNameResolver)
        {
            this.tableHelper = tableHelper;
            this.tableNameResolver = tableNameResolver;
            this.partitionKey = partitionKey;
            this.whereClause = null;
            this.primaryKeyBasedFilterApplied = false;

            this.isLoopback = tableHelper.IsLoopback;
        }

        public bool HasAny
        {
            get
            {
                // Projects only PartitionKey and takes one row, so an existence check transfers
                // the least data.
                var query = this.FinalizeQuery();

                var partitionKeyOnly = query.Select(entity => new { entity.PartitionKey });

                if (this.tableHelper.ExecuteQuery(partitionKeyOnly.Take(1)).FirstOrDefault() == null)
                {
                   return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Converting to List runs the query at once, with the resolver if one is set.
        /// </summary>
        public static implicit operator List<TEntity>(QueryExecutor<TEntity> query)
        {
            return query.Execute().ToList();
        }

        public void CleanupAzureStorage(TimeSpan notModifiedSince)
        {
            var query = this.QueryCleanupEntities(notModifiedSince);

            if (this.whereClause != null)
            {
                query = query.Where(this.whereClause);
            }

            // Let it take all results, as the whole set of entities need to be cleaned up.
            foreach (var entity in this.tableHelper.ExecuteQuery(query))
            {
                // The query above already excludes rows whose status is Complete, so this test
                // re-checks that the row is not yet marked Complete.
                // Failures are logged per entity and do not stop the loop.
                if (entity.CleanupActivityStatus != CleanupActivityStatus.Complete.ToString())
                {
                    try
                    {
                        this.tableHelper.SetCleanupActivityComplete(
                            this.tableNameResolver(typeof(TEntity)),
                            entity.PartitionKey,
                            entity.RowKey);
                    }
                    catch (Exception e)
                    {
                        AzureStorageHelperLibrary.Trace.LogException(CallInfo.Site(), e, 
                            "Exception trying to mark entity as cleaned up. {0}:{1}:{2}:{3}",
                            this.tableNameResolver(typeof(TEntity)),
                            typeof(TEntity).Name,
                            entity.PartitionKey,
                            entity.RowKey);
                    }
                }
            }
        }

        /// <summary>
        /// Results are copied to a list so the query runs right away and not on later enumeration.
        /// </summary>
        public IEnumerable<TEntity> Execute()
        {
            var query = this.FinalizeQuery();

            List<TEntity> result;
            if (this.resolver != null)
            {
                result = query.AsTableQuery().Resolve(this.resolver).ToList();
            }
            else
            {
                result = this.tableHelper.ExecuteQuery(query).ToList();
            }

            return result;
        }

        /// <summary>
        /// The returned entities are attached to a new context so they can be tracked for later
        /// writes.
        /// </summary>
        public IEnumerable<TEntity> Execute(out AzureTableStorageContext context)
        {
            var records = this.Execute();

            context = this.tableHelper.GetNewTableStorageContext();

            // records is already a list from Execute(), so enumerating it here does not run the
            // query a second time.
            foreach (var e in records)
            {
                context.AttachTo(e);
            }

            return records;
        }

        public Task ExecuteAsync(Func<IEnumerable<TEntity>, bool> callback)
        {
            var query = this.FinalizeQuery();
            if (this.resolver != null)
            {
                query = query.AsTableQuery().Resolve(this.resolver);
            }

            return this.tableHelper.ExecuteQueryAsync(query, callback);
        }

        public Task ExecuteAsync(Func<IEnumerable<TEntity>, bool> callback, out AzureTableStorageContext context)
        {
            var query = this.FinalizeQuery();
            if (this.resolver != null)
            {
                query = query.AsTableQuery().Resolve(this.resolver);
            }

            context = this.tableHelper.GetNewTableStorageContext();

            return this.tableHelper.ExecuteQueryAsync(query, callback, context);
        }

        public Task ExecuteAsync(string token, int maxResults, Action<IEnumerable<TEntity>, string> callback)
        {
            // Take is applied before resolving so the page size limit stays in the query. The
            // token continues from where an earlier page stopped.
            var query = this.FinalizeQuery().Take(maxResults);
            if (this.resolver != null)
            {
                query = query.AsTableQuery().Resolve(this.resolver);
            }

            return this.tableHelper.ExecuteTokenQueryAsync(query, token, callback);
        }

        /// <summary>
        /// Take a specific number ormore results from the query.
        /// Note: More might be returned if entitities with same Partition keys are split across result sets
        /// </summary>
        /// <param name="count">The minimum number of records to return</param>
        /// <returns>The collection of results</returns>
        public IEnumerable<TEntity> Take(int count)
        {
            var query = this.FinalizeQuery();
            return this.tableHelper.ExecuteQuery(query.Take(count));
        }

        /// <summary>
        /// Take a specific number ormore results from the query.
        /// Note: More might be returned if entitities with same Partition keys are split across result sets
        /// </summary>
        /// <param name="count">The minimum number of records to return</param>
        /// <param name="callback">Action to perfom with each set of results</param>
        /// <returns>The collection of results</returns>
        public Task TakeAsync(int count, Action<IEnumerable<TEntity>> callback)
        {
            var query = this.FinalizeQuery();
            // The callback always returns true, so every result segment is passed on.
            return this.tableHelper.ExecuteQueryAsync(
                query.Take(count),
                (objectList) =>
                {
                    callback(objectList);
                    return true;
                });
        }

        /// <summary>
        /// Take only one element from the query results. Returns null if no results found.
        /// </summary>
        /// <returns>The Entity or null</returns>
        public TEntity TakeOne()
        {
            var query = this.FinalizeQuery();
            // Take(1) ensures SingleOrDefault never sees two rows and returns null when there are
            // none.
            return this.tableHelper.ExecuteQuery(query.Take(1)).SingleOrDefault();
        }

        /// <summary>
        /// Counts on the client by reading every matching row, projected to PartitionKey only to
        /// reduce the data transferred. The cost grows with the number of matches.
        /// </summary>
        public int GetCount()
        {
            var query = this.FinalizeQuery();

            var partitionKeyOnly = query.Select(entity => new { entity.PartitionKey });

            int count = 0;
            foreach (var result in this.tableHelper.ExecuteQuery(partitionKeyOnly)) // ExecuteQuery make sthe result cocnrete
            {
                count++;
            }

            return count;
        }

        /// <summary>
        /// Specify a resolver for the query.
        /// Specifying a resolver will cause the result of Execute() to be a collection of resolved objects.
        /// This obviously doesn't work when you're projecting the results with Select() in which case
        /// your resolver implementation might return null. You'll get null's in the results.
        /// </summary>
        /// <param name="resolver">Your Resolver</param>
        /// <returns>The query executor itself</returns>
        public QueryExecutor<TEntity> WithResolver(EntityResolver<TEntity> resolver)
        {
            // Only one resolver may be set. The message formats the new resolver, so a null
            // argument would fail here.
            Trace.DebugAssert(CallInfo.Site(), this.resolver == null, "resolver already specified as: {0}. Can only do it once.", resolver.ToString());

            this.resolver = resolver;

            return this;
        }

        // IMPORTANT: Select() is for projecting a query that returns a specific/small set of properties from the queried table.
        // We do NOT recommend using it to just project the query results into a different class/type. The query results will be projected
        // into the TEntity we passed in. You can just use the query results as is.
        //
        // For projection queries, since the ReadEventHandler doesn't get called i.e. the context can't track entities, we only recomment
        // projection queries to be along with primary key. When you want to do a writable operation on the query results always do it
        // with the full entity (none of this projection Select() operation)
        //
        public QuerySelectExecutor<TEntity, TResult> Select<TResult>(Expression<Func<TEntity, TResult>> selectClause)
        {
            // A resolver cannot be combined with a projection. The same context is handed to
            // QuerySelectExecutor so every run of the projection shares it.
            Trace.DebugAssert(CallInfo.Site(), this.resolver == null, "Cannot specify ResolveAs when doing anonymous/type projection. Makes no sense.");

            // All query execution (with Select()) will happen on the same context
            var context = this.tableHelper.GetNewTableStorageContext();
            var query = this.FinalizeQuery(context);

            return new QuerySelectExecutor<TEntity, TResult>(this.tableHelper, this.tableNameResolver, this.partitionKey, context, query, selectClause, this.isLoopback);
        }

        // Add another filter to the query using the specific Primary key filter class
        public QueryExecutor<TEntity> Where(BaseSearchByPrimaryKey<TEntity> primaryKeyFilter)
        {
            // Only one primary key filter is allowed, and never together with a row key lookup.
            Trace.DebugAssert(CallInfo.Site(),
                !this.primaryKeyBasedFilterApplied,
                "[PrimaryKey] based filter is being applied twice. Makes no sense. Fix it by only applying it once.");

            Trace.DebugAssert(CallInfo.Site(),
                !this.rowKeyLookupFilterApplied,
                "[PrimaryKey] based filter is being applied when an exact row key filter has already been applied. Makes no sense. Fix it by only applying one type of filter.");

            this.primaryKeyBasedFilterApplied = true;
            return this.Where(primaryKeyFilter.QueryExpression);
        }

        public QueryExecutor<TEntity> Where(BaseFetchAfterPrimaryKey<TEntity> primaryKeyFilter)
        {
            Trace.DebugAssert(CallInfo.Site(),
                !this.primaryKeyBasedFilterApplied,
                "[PrimaryKey] based filter is being applied twice. Makes no sense. Fix it by only applying it once.");

            Trace.DebugAssert(CallInfo.Site(),
                !this.rowKeyLookupFilterApplied,
                "[PrimaryKey] based filter is being applied when an exact row key filter has already been applied. Makes no sense. Fix it by only applying one type of filter.");

            this.primaryKeyBasedFilterApplied = true;
            return this.Where(primaryKeyFilter.QueryExpression);
        }

        // Add another filter to the query
        public QueryExecutor<TEntity> Where(Expression<Func<TEntity, bool>> whereClause)
        {
            Trace.DebugAssert(CallInfo.Site(),
                !this.rowKeyLookupFilterApplied,
                "A filter is being applied when an exact row key filter has already been applied. Makes no sense. Fix it by only applying one type of filter.");

            if (this.whereClause == null)
            {
                this.whereClause = whereClause;
            }
            else
            {
                // Each added filter is joined with AND onto the existing body, reusing the first
                // lambda's parameter. The new clause's own parameter is replaced by that one in
                // its body so the merged tree resolves.
                var merged = Expression.Lambda<Func<TEntity, bool>>(
                    Expression.AndAlso(
                        this.whereClause.Body,
                        new ParameterReplacer(whereClause.Parameters[0], this.whereClause.Parameters[0]).Visit(whereClause.Body)),
                    this.whereClause.Parameters[0]);
                this.whereClause = merged;
            }

            return this;
        }

        // Add a filter to the query based on an already fetched lookup entity
        // This adds a filter on the RowKey.
        public QueryExecutor<TEntity> Lookup(BaseTableServiceEntity lookupEntity)
        {
            // A lookup must be the only filter, since it matches one exact RowKey.
            Trace.DebugAssert(CallInfo.Site(), this.whereClause == null, "A lookup entity based Where() filter can only be applied by itself. The intent is to look up via an exact RowKey match so no other Where() clause along with it makes sense.");
            // The RowKey lookup is written inline in the lambda rather than held in a local; the
            // existing note says the SDK errors out otherwise. This sets rowKeyLookupFilterApplied
            // after Where(), because Where() asserts that flag is still false.
            var result = this.Where(e => e.RowKey == TableHelper.GetRowKey(lookupEntity)); // Get RowKey() needs to be here without any declaration or the SDK will interpret it and error out
            this.rowKeyLookupFilterApplied = true;
            return result;
        }

        public Task HasAnyAsync(Action<bool> callback)
        {
            var query = this.FinalizeQuery();
            var partitionKeyOnly = query.Select(entity => new { entity.PartitionKey });

            return this.tableHelper.ExecuteQueryAsync(
                partitionKeyOnly.Take(1),
                (result) =>
                {
                    callback(result.Any());
                    return true;
                });
        }

        private class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression from;
            private readonly ParameterExpression to;

            public ParameterReplacer(ParameterExpression from, ParameterExpression to)
            {
                this.from = from;
                this.to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                return node == this.from ? this.to : base.VisitParameter(node);
            }
        }

        private IQueryable<TEntity> QueryCleanupEntities(TimeSpan notModifiedSince)
        {
            var context = this.tableHelper.GetNewCleanupTableContext();

            // Picks entities whose Timestamp is older than now minus notModifiedSince and whose
            // cleanup status is not yet Complete. For example, a one-day span run at noon keeps
            // rows last written before noon the previous day.
            var query = this.FinalizeQuery(context).Where(
                e => ((e.Timestamp < (DateTime.UtcNow.Subtract(notModifiedSince)))
                && (e.CleanupActivityStatus != CleanupActivityStatus.Complete.ToString())));

            return query;
        }

        /// <summary>
        /// When no context is passed a new one is made. The query itself comes from QueryEntities,
        /// not from that context.
        /// </summary>
        private IQueryable<TEntity> FinalizeQuery(AzureTableStorageContext context = null)
        {
            if (context == null)
            {
                context = this.tableHelper.GetNewTableStorageContext();
            }

            var query = this.tableHelper.QueryEntities<TEntity>(this.tableNameResolver(typeof(TEntity)));

            if (this.whereClause != null)
            {
                query = query.Where(this.whereClause);
            }

            // Primary key and row key lookup filters only add a partition filter, not the entity
            // type filter. Every other query is limited to both this partition and this entity
            // type.
            if (this.primaryKeyBasedFilterApplied || this.rowKeyLookupFilterApplied)
            {
                query = query.Where(TableServiceExtensions.FilterByPartitionId<TEntity>(this.partitionKey));
            }
            else
            {
                query = query.Where(TableServiceExtensions.FilterByPartitionIdAndEntityType<TEntity>(this.partitionKey));
            }

            return query;
        }
    }

    /// <summary>
    /// Runs a projection over a query that has already been filtered. All runs share the context
    /// passed in at construction.
    /// </summary>
    public class QuerySelectExecutor<TEntity, TResult>
        where TEntity : TableServiceEntity, ITableEntity, new()
    {
        private TableHelper tableHelper;
        private Func<Type, string> tableNameResolver;
        private string partitionKey;
        private AzureTableStorageContext context;
        private IQueryable<TEntity> query;
        private Expression<Func<TEntity, TResult>> selectClause;
        private bool isLoopback;

        public QuerySelectExecutor(TableHelper tableHelper, Func<Type, string> tableNameResolver, string partitionKey, AzureTableStorageContext context, IQueryable<TEntity> query, Expression<Func<TEntity, TResult>> selectClause, bool isLoopback)
        {
            // Properties of type LargeString cannot be projected, because their content is filled
            // in by the read event handler, which does not run for projections.
            Trace.DebugAssert(CallInfo.Site(),
                !typeof(TResult).GetProperties().Any(p => p.PropertyType == typeof(LargeString)),
                "Projection of a '{0}' type property from '{1}' is not supported. For anonymous projections the read event handler does not get invoked so its not possible fetch the property from Azure Blob Storage. Fetch the full entity instead.",
                typeof(LargeString).Name,
                typeof(TEntity).Name);

            this.tableHelper = tableHelper;
            this.tableNameResolver = tableNameResolver;
            this.partitionKey = partitionKey;
            this.context = context;
            this.query = query;
            this.selectClause = selectClause;

            this.isLoopback = isLoopback;
        }

        public IEnumerable<TResult> Execute()
        {
            return this.tableHelper.ExecuteQuery(this.query.Select(this.selectClause));
        }

        /// <summary>
        /// Hands back the shared context, so the caller receives the same instance every time.
        /// </summary>
        public IEnumerable<TResult> Execute(out AzureTableStorageContext context)
        {
            context = this.context;
            return this.tableHelper.ExecuteQuery(this.query.Select(this.selectClause), context);
        }

        public Task ExecuteAsync(Func<IEnumerable<TResult>, bool> callback)
        {
            return this.tableHelper.ExecuteQueryAsync(this.query.Select(this.selectClause), callback);
        }

        /// <summary>
        /// Take only one element from the query results and return null if none found
        /// </summary>
        /// <returns></returns>
        public TResult TakeOne()
        {
            return this.tableHelper.ExecuteQuery(this.query.Select(this.selectClause).Take(1)).SingleOrDefault();
        }

        /// <summary>
        /// Take a specific number ormore results from the query.
        /// Note: More might be returned if entitities with same Partition keys are split across result sets
        /// </summary>
        /// <param name="count">The number of records to return</param>
        /// <returns>The collection of results</returns>
        public IEnumerable<TResult> Take(int count)
        {
            return this.tableHelper.ExecuteQuery(this.query.Select(this.selectClause).Take(count));
        }
    }
}
