// Stand-in for Microsoft.WindowsAzure.Storage.Table (+ .Queryable): a table is the file "<account>/$tables/<table>.json"; TableQuery<T> is an IQueryable run by LINQ over the stored entities.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Auth;
using Newtonsoft.Json;

namespace Microsoft.WindowsAzure.Storage.Table
{
    public enum EdmType { String, Binary, Boolean, DateTime, Double, Guid, Int32, Int64 }
    public enum TableOperationType { Insert, Delete, Replace, Merge, InsertOrReplace, InsertOrMerge, Retrieve }

    public delegate T EntityResolver<T>(string partitionKey, string rowKey, DateTimeOffset timestamp, IDictionary<string, EntityProperty> properties, string etag);

    /// <summary>
    /// Has no members here. Every requestOptions and operationContext argument in this file is
    /// ignored.
    /// </summary>
    public class TableRequestOptions { }

    public class EntityProperty
    {
        private static readonly Dictionary<Type, EdmType> Types = new Dictionary<Type, EdmType>
        {
            { typeof(string), EdmType.String }, { typeof(byte[]), EdmType.Binary }, { typeof(bool), EdmType.Boolean }, { typeof(DateTime), EdmType.DateTime },
            { typeof(DateTimeOffset), EdmType.DateTime }, { typeof(double), EdmType.Double }, { typeof(Guid), EdmType.Guid }, { typeof(int), EdmType.Int32 }, { typeof(long), EdmType.Int64 },
        };

        public EntityProperty(object value, EdmType type) { PropertyAsObject = value; PropertyType = type; }
        public object PropertyAsObject { get; }
        public EdmType PropertyType { get; }
        public string StringValue => PropertyAsObject as string;
        public static EntityProperty GeneratePropertyForString(string input) => new EntityProperty(input, EdmType.String);
        internal static bool Supported(Type t) => Types.ContainsKey(Nullable.GetUnderlyingType(t) ?? t);

        public static EntityProperty CreateEntityPropertyFromObject(object value)
        {
            if (value is DateTimeOffset dto) value = dto.UtcDateTime;
            return new EntityProperty(value, Types[value.GetType()]);
        }

        internal object As(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (PropertyAsObject is DateTime d) return t == typeof(DateTimeOffset) ? (object)new DateTimeOffset(d.ToUniversalTime()) : d.ToUniversalTime();
            return PropertyAsObject;
        }

        internal string[] Save() => new[] { PropertyType.ToString(), PropertyAsObject is byte[] b ? Convert.ToBase64String(b)
            : PropertyAsObject is DateTime d ? d.ToUniversalTime().ToString("o") : Convert.ToString(PropertyAsObject, CultureInfo.InvariantCulture) };

        internal static EntityProperty Load(string[] s)
        {
            var t = (EdmType)Enum.Parse(typeof(EdmType), s[0]);
            var v = s[1];
            object o = t == EdmType.String ? v : t == EdmType.Binary ? Convert.FromBase64String(v) : t == EdmType.Boolean ? bool.Parse(v)
                : t == EdmType.DateTime ? DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : t == EdmType.Double ? double.Parse(v, CultureInfo.InvariantCulture)
                : t == EdmType.Guid ? Guid.Parse(v) : t == EdmType.Int32 ? int.Parse(v) : (object)long.Parse(v);
            return new EntityProperty(o, t);
        }
    }

    public interface ITableEntity
    {
        string PartitionKey { get; set; }
        string RowKey { get; set; }
        DateTimeOffset Timestamp { get; set; }
        string ETag { get; set; }
        void ReadEntity(IDictionary<string, EntityProperty> properties, OperationContext operationContext);
        IDictionary<string, EntityProperty> WriteEntity(OperationContext operationContext);
    }

    /// <summary>Reads and writes the public read/write properties of the simple types by name.</summary>
    public class TableEntity : ITableEntity
    {
        private static readonly string[] Keys = { "PartitionKey", "RowKey", "Timestamp", "ETag" };
        public TableEntity() { }
        public TableEntity(string partitionKey, string rowKey) { PartitionKey = partitionKey; RowKey = rowKey; }
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public string ETag { get; set; }

        private IEnumerable<PropertyInfo> Columns() => GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && !Keys.Contains(p.Name) && EntityProperty.Supported(p.PropertyType));

        public virtual void ReadEntity(IDictionary<string, EntityProperty> properties, OperationContext operationContext)
        {
            foreach (var p in Columns())
                if (properties.TryGetValue(p.Name, out var v)) p.SetValue(this, v.As(p.PropertyType), null);
        }

        public virtual IDictionary<string, EntityProperty> WriteEntity(OperationContext operationContext)
        {
            var d = new Dictionary<string, EntityProperty>();
            foreach (var p in Columns())
            {
                var v = p.GetValue(this, null);
                if (v != null) d[p.Name] = EntityProperty.CreateEntityPropertyFromObject(v);
            }
            return d;
        }
    }

    public class DynamicTableEntity : ITableEntity
    {
        public DynamicTableEntity() { }
        public DynamicTableEntity(string partitionKey, string rowKey) { PartitionKey = partitionKey; RowKey = rowKey; }
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public string ETag { get; set; }
        public IDictionary<string, EntityProperty> Properties { get; set; } = new Dictionary<string, EntityProperty>();
        public void ReadEntity(IDictionary<string, EntityProperty> properties, OperationContext operationContext) { Properties = properties; }
        public IDictionary<string, EntityProperty> WriteEntity(OperationContext operationContext) => Properties;
    }

    public class TableResult
    {
        public object Result { get; set; }
        public int HttpStatusCode { get; set; }
        public string Etag { get; set; }
    }

    public class TableOperation
    {
        internal TableOperationType Type;
        internal ITableEntity Entity;
        private static TableOperation Op(TableOperationType t, ITableEntity e) => new TableOperation { Type = t, Entity = e };
        public static TableOperation Insert(ITableEntity entity) => Op(TableOperationType.Insert, entity);
        public static TableOperation InsertOrMerge(ITableEntity entity) => Op(TableOperationType.InsertOrMerge, entity);
        public static TableOperation InsertOrReplace(ITableEntity entity) => Op(TableOperationType.InsertOrReplace, entity);
        /// <summary>
        /// Merge, Replace and Delete accept an entity with no ETag here, and such an entity then
        /// fails in Apply with 412 (precondition failed). The real factories throw an
        /// ArgumentException for a null ETag.
        /// </summary>
        public static TableOperation Merge(ITableEntity entity) => Op(TableOperationType.Merge, entity);
        public static TableOperation Replace(ITableEntity entity) => Op(TableOperationType.Replace, entity);
        public static TableOperation Delete(ITableEntity entity) => Op(TableOperationType.Delete, entity);
    }

    /// <summary>
    /// Nothing here enforces the real service's batch rules. A batch may exceed 100 operations, mix
    /// partition keys or touch one entity twice, all of which the service refuses. An empty batch,
    /// which the real client rejects, just rewrites the file.
    /// </summary>
    public class TableBatchOperation : List<TableOperation>
    {
        public void Insert(ITableEntity entity) => Add(TableOperation.Insert(entity));
        public void InsertOrMerge(ITableEntity entity) => Add(TableOperation.InsertOrMerge(entity));
        public void Merge(ITableEntity entity) => Add(TableOperation.Merge(entity));
        public void Delete(ITableEntity entity) => Add(TableOperation.Delete(entity));
    }

    public class TableContinuationToken
    {
        public string NextPartitionKey { get; set; }
        public string NextRowKey { get; set; }
        public string NextTableName { get; set; }
    }

    public class TableQuerySegment<T>
    {
        internal TableQuerySegment(List<T> results, TableContinuationToken token) { Results = results; ContinuationToken = token; }
        public List<T> Results { get; }
        public TableContinuationToken ContinuationToken { get; }
    }

    public class CloudTableClient
    {
        public CloudTableClient(Uri baseUri, StorageCredentials credentials) { BaseUri = baseUri; Credentials = credentials; }
        public Uri BaseUri { get; }
        public StorageCredentials Credentials { get; }
        public CloudTable GetTableReference(string tableName) => new CloudTable(this, tableName);
    }

    internal class StoredEntity
    {
        public string PartitionKey, RowKey, ETag;
        public DateTimeOffset Timestamp;
        public Dictionary<string, string[]> Properties = new Dictionary<string, string[]>();
    }

    public class CloudTable
    {
        internal CloudTable(CloudTableClient client, string name)
        {
            ServiceClient = client;
            Name = name;
            StubStore.Split(client.BaseUri, out var dir);
            File = Path.Combine(dir, "$tables", name + ".json");
        }

        public CloudTableClient ServiceClient { get; }
        public string Name { get; }
        internal string File { get; }

        public bool Exists(TableRequestOptions requestOptions = null, OperationContext operationContext = null) => System.IO.File.Exists(File);

        public bool CreateIfNotExists(TableRequestOptions requestOptions = null, OperationContext operationContext = null)
        {
            lock (StubStore.Lock)
            {
                if (Exists()) return false;
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                Save(new List<StoredEntity>());
                return true;
            }
        }

        public Task<bool> CreateIfNotExistsAsync() => StubStore.Run(() => CreateIfNotExists());

        public bool DeleteIfExists(TableRequestOptions requestOptions = null, OperationContext operationContext = null)
        {
            if (!Exists()) return false;
            System.IO.File.Delete(File);
            return true;
        }

        private List<StoredEntity> Read()
        {
            if (!Exists()) throw StubStore.Error(HttpStatusCode.NotFound, "TableNotFound");
            return JsonConvert.DeserializeObject<List<StoredEntity>>(System.IO.File.ReadAllText(File));
        }

        private void Save(List<StoredEntity> rows) => System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(rows.OrderBy(r => r.PartitionKey, StringComparer.Ordinal).ThenBy(r => r.RowKey, StringComparer.Ordinal), Formatting.Indented));

        internal List<T> Load<T>(EntityResolver<T> resolver)
        {
            List<StoredEntity> rows;
            lock (StubStore.Lock) rows = Read();
            return rows.Select(r =>
            {
                var props = r.Properties.ToDictionary(p => p.Key, p => EntityProperty.Load(p.Value));
                if (resolver != null) return resolver(r.PartitionKey, r.RowKey, r.Timestamp, props, r.ETag);
                var e = (ITableEntity)Activator.CreateInstance<T>();
                e.PartitionKey = r.PartitionKey; e.RowKey = r.RowKey; e.Timestamp = r.Timestamp; e.ETag = r.ETag;
                e.ReadEntity(props, new OperationContext());
                return (T)e;
            }).ToList();
        }

        /// <summary>
        /// Only the LINQ form exists. A query reads the whole table file and runs the expression in
        /// memory with LINQ to objects. So operators that the real provider cannot turn into an
        /// OData filter, and rejects with NotSupportedException, such as OrderBy or Join, simply
        /// work here.
        /// </summary>
        public TableQuery<T> CreateQuery<T>() where T : ITableEntity, new() => new TableQuery<T>(this, null, typeof(T), null);

        /// <summary>Applies one operation to the rows; the ETag must match unless it is "*" (Merge, Replace, Delete).</summary>
        private TableResult Apply(List<StoredEntity> rows, TableOperation op)
        {
            var e = op.Entity;
            var row = rows.FirstOrDefault(r => r.PartitionKey == e.PartitionKey && r.RowKey == e.RowKey);
            var t = op.Type;
            if (t == TableOperationType.Insert && row != null) throw StubStore.Error(HttpStatusCode.Conflict, "EntityAlreadyExists", "The specified entity already exists.");
            if ((t == TableOperationType.Merge || t == TableOperationType.Replace || t == TableOperationType.Delete) && row == null) throw StubStore.Error(HttpStatusCode.NotFound, "ResourceNotFound", "The specified resource does not exist.");
            if (row != null && (t == TableOperationType.Merge || t == TableOperationType.Replace || t == TableOperationType.Delete) && e.ETag != "*" && e.ETag != row.ETag)
                throw StubStore.Error(HttpStatusCode.PreconditionFailed, "UpdateConditionNotSatisfied", "The update condition specified in the request was not satisfied.");
            if (t == TableOperationType.Delete) { rows.Remove(row); return new TableResult { Result = e, HttpStatusCode = 204 }; }
            var props = e.WriteEntity(new OperationContext()).ToDictionary(p => p.Key, p => p.Value.Save());
            if (row == null) rows.Add(row = new StoredEntity { PartitionKey = e.PartitionKey, RowKey = e.RowKey });
            if (t == TableOperationType.Merge || t == TableOperationType.InsertOrMerge) foreach (var p in props) row.Properties[p.Key] = p.Value;
            else row.Properties = props;
            row.Timestamp = DateTimeOffset.UtcNow;
            row.ETag = $"W/\"datetime'{row.Timestamp.UtcDateTime:o}-{Guid.NewGuid():N}'\"";
            e.ETag = row.ETag;
            e.Timestamp = row.Timestamp;
            return new TableResult { Result = e, HttpStatusCode = 204, Etag = row.ETag };
        }

        public TableResult Execute(TableOperation operation, TableRequestOptions requestOptions = null, OperationContext operationContext = null) => ExecuteBatch(new TableBatchOperation { operation })[0];
        public Task<TableResult> ExecuteAsync(TableOperation operation) => StubStore.Run(() => Execute(operation));

        /// <summary>All or nothing: a failing operation leaves the table as it was, with its index in front of the message ("2:...").</summary>
        public IList<TableResult> ExecuteBatch(TableBatchOperation batch, TableRequestOptions requestOptions = null, OperationContext operationContext = null)
        {
            lock (StubStore.Lock)
            {
                var rows = Read();
                var results = new List<TableResult>();
                for (int i = 0; i < batch.Count; i++)
                {
                    try { results.Add(Apply(rows, batch[i])); }
                    catch (StorageException se) when (batch.Count > 1) { throw new StorageException(se.RequestInformation, i + ":" + se.Message, se); }
                }
                Save(rows);
                return results;
            }
        }

        public Task<IList<TableResult>> ExecuteBatchAsync(TableBatchOperation batch) => StubStore.Run(() => ExecuteBatch(batch));
    }

    internal interface ITableQueryRoot { }

    public class TableQuery<TElement> : IOrderedQueryable<TElement>, ITableQueryRoot
    {
        private const int SegmentSize = 1000;
        private readonly CloudTable table;
        private readonly Type rootType;
        private readonly Delegate resolver;

        internal TableQuery(CloudTable table, Expression expression, Type rootType, Delegate resolver)
        {
            this.table = table; this.rootType = rootType; this.resolver = resolver;
            Expression = expression ?? Expression.Constant(this);
        }

        public Type ElementType => typeof(TElement);
        public Expression Expression { get; }
        public IQueryProvider Provider => new QueryProvider(table, rootType, resolver);
        public IEnumerator<TElement> GetEnumerator() => Execute().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public TableQuery<TResult> Resolve<TResult>(EntityResolver<TResult> resolver) => new TableQuery<TResult>(table, Expression, typeof(TResult), resolver);

        public IEnumerable<TElement> Execute(TableRequestOptions requestOptions = null, OperationContext operationContext = null) =>
            ((IQueryable<TElement>)new QueryProvider(table, rootType, resolver).Rebase(Expression, out var q).Provider.CreateQuery<TElement>(q)).ToList();

        /// <summary>
        /// Segments of the query's last Take (its take count), else of 1000; the token carries the position of the next result.
        /// </summary>
        public TableQuerySegment<TElement> ExecuteSegmented(TableContinuationToken token, TableRequestOptions requestOptions = null, OperationContext operationContext = null)
        {
            var take = Expression as MethodCallExpression;
            bool isTake = take?.Method.DeclaringType == typeof(System.Linq.Queryable) && take.Method.Name == "Take";
            // A Take above 1000 gives segments of that size here, while the real service returns
            // at most 1000 entities per segment.
            int size = isTake ? (int)((ConstantExpression)take.Arguments[1]).Value : SegmentSize;
            var all = (isTake ? new TableQuery<TElement>(table, take.Arguments[0], rootType, resolver) : this).Execute().ToList();
            // The token holds a plain result offset in NextRowKey, with NextPartitionKey empty,
            // and skips that many results of a fresh run over the whole table. The real token
            // holds the next partition and row keys returned by the service.
            int skip = token == null ? 0 : int.Parse(token.NextRowKey);
            return new TableQuerySegment<TElement>(all.Skip(skip).Take(size).ToList(),
                skip + size < all.Count ? new TableContinuationToken { NextPartitionKey = "", NextRowKey = (skip + size).ToString(), NextTableName = table.Name } : null);
        }

        public Task<TableQuerySegment<TElement>> ExecuteSegmentedAsync(TableContinuationToken token) => StubStore.Run(() => ExecuteSegmented(token));

        private class QueryProvider : IQueryProvider
        {
            private readonly CloudTable table; private readonly Type rootType; private readonly Delegate resolver;
            public QueryProvider(CloudTable table, Type rootType, Delegate resolver) { this.table = table; this.rootType = rootType; this.resolver = resolver; }

            public IQueryable<T> CreateQuery<T>(Expression expression) => new TableQuery<T>(table, expression, rootType, resolver);
            public IQueryable CreateQuery(Expression expression) =>
                (IQueryable)Activator.CreateInstance(typeof(TableQuery<>).MakeGenericType(expression.Type.GetGenericArguments()[0]), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { table, expression, rootType, resolver }, null);
            public T Execute<T>(Expression expression) => Rebase(expression, out var q).Provider.Execute<T>(q);
            public object Execute(Expression expression) => Rebase(expression, out var q).Provider.Execute(q);

            /// <summary>Loads the stored entities and puts them, as a LINQ-to-objects source, in place of the query root.</summary>
            internal IQueryable Rebase(Expression expression, out Expression rebased)
            {
                var rows = (IEnumerable)typeof(CloudTable).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(rootType).Invoke(table, new object[] { resolver });
                var source = System.Linq.Queryable.AsQueryable(rows);
                rebased = new Swap(source).Visit(expression);
                return source;
            }
        }

        private class Swap : ExpressionVisitor
        {
            private readonly IQueryable source;
            public Swap(IQueryable source) { this.source = source; }
            protected override Expression VisitConstant(ConstantExpression node) => node.Value is ITableQueryRoot ? Expression.Constant(source) : node;
        }
    }
}

namespace Microsoft.WindowsAzure.Storage.Table.Queryable
{
    public static class TableQueryableExtensions
    {
        public static TableQuery<T> AsTableQuery<T>(this IQueryable<T> query) =>
            query as TableQuery<T> ?? throw new NotSupportedException("Query must come from CloudTable.CreateQuery.");
    }
}
