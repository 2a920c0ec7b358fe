/*
 * Tests for the table helpers, using a Widget entity whose row key is built from its kind and its
 * PrimaryKey properties in index order. Each TableTests instance gets a new tenant from Env.Unique
 * and a TableHelper built from Env.Account(), so Env's static setup runs first. Every store and
 * query maps entities to the table "widgets". The tests cover insert, query, merge and conditional
 * update, cleanup and delete, paging with continuation tokens, large strings kept in blobs, and
 * the row-key rules, including the shortened keys used under development storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AzureStorageHelpers;
using Xunit;

namespace AzureStorageHelpers.Tests
{
    /// <summary>
    /// The setter of KindOfEntity ignores assignments, so the kind stays "Widget". The tests expect
    /// the row key to be the kind, then Site in lower case, then Name with special characters
    /// replaced by "-". For example, Site "North" and Name "a/1" give "Widget_north_a-1".
    /// </summary>
    public class Widget : BaseTableServiceEntity
    {
        public override string KindOfEntity { get => "Widget"; set { } }

        [PrimaryKey(0, caseInvariant: true)]
        public string Site { get; set; }

        [PrimaryKey(1, replaceSpecialChars: true)]
        public string Name { get; set; }

        public int Size { get; set; }

        public LargeString Notes { get; set; }
    }

    /// <summary>
    /// It searches on only the first key part, and that part is also marked case-invariant. So a
    /// search for "NORTH" is expected to find the row stored with Site "North".
    /// </summary>
    public class WidgetsAtSite : BaseSearchByPrimaryKey<Widget>
    {
        public override string KindOfEntity { get => "Widget"; set { } }

        [PrimaryKey(0, caseInvariant: true)]
        public string Site { get; set; }
    }

    /// <summary>
    /// It holds only Size and is addressed by tenant and row key, so the tests use it to change the
    /// Size of an existing Widget row without sending the other properties.
    /// </summary>
    [UpdaterEntity]
    public class WidgetSize : TableServiceEntity
    {
        public WidgetSize(string partitionKey, string rowKey) : base(partitionKey, rowKey) { }

        public int Size { get; set; }
    }

    public class WidgetStore : TableCrudOperationsBase
    {
        public WidgetStore(string tenant) : base(tenant, e => "widgets") { }
    }

    /// <summary>One class, so the tests that build TableHelpers (which set the emulator rules) run one after another.</summary>
    public class TableTests
    {
        private readonly TableHelper tables = new TableHelper(Env.Account());
        private readonly string tenant = Env.Unique("t");

        private QueryExecutor<Widget> Query() => new QueryExecutor<Widget>(tables, tenant, t => "widgets");

        /// <summary>
        /// Passes an empty update list, so every widget given is an insert.
        /// </summary>
        private Task Insert(params Widget[] widgets) => new WidgetStore(tenant).UpdateAndInsertEntityAsync(tables.GetNewTableStorageContext(), new List<Widget>(), widgets.Cast<BaseTableServiceEntity>().ToList());

        [Fact]
        public async Task InsertQueryUpdateDelete()
        {
            await Insert(new Widget { Site = "North", Name = "a/1", Size = 1 }, new Widget { Site = "South", Name = "b", Size = 2 });
            Assert.Equal(2, Query().GetCount());
            // The context comes out of this query and is reused below for the merges and the raw
            // delete.
            var north = Query().Where(new WidgetsAtSite { Site = "NORTH" }).Execute(out var context).Single();
            Assert.Equal(("Widget_north_a-1", 1), (north.RowKey, north.Size));
            Assert.Equal("b", Query().Where(w => w.Size > 1).TakeOne().Name);
            // The two Where calls are expected to combine as AND: only "a/1" has a Size of 1,
            // which is above 0 and below 2.
            Assert.Equal("a/1", Query().Where(w => w.Size > 0).Where(w => w.Size < 2).TakeOne().Name);

            // One call both merges Size 5 into the North row and inserts the new West widget.
            await new WidgetStore(tenant).UpdateAndInsertOrMergeEntityAsync(context, new List<WidgetSize> { new WidgetSize(tenant, north.RowKey) { Size = 5 } },
                new List<BaseTableServiceEntity> { new Widget { Site = "West", Name = "c" } });
            Assert.Equal(5, Query().Lookup(north).TakeOne().Size);
            var store = new WidgetStore(tenant);
            await store.UpdateAndInsertOrMergeEntityAsync(context, new List<WidgetSize> { new WidgetSize(tenant, north.RowKey) { Size = 6 } }, new List<BaseTableServiceEntity>());
            await store.UpdateAndInsertEntityAsync(context, new List<WidgetSize> { new WidgetSize(tenant, north.RowKey) { Size = 7 } }, new List<BaseTableServiceEntity>());
            // The merge to 6 and then the update to 7 run in that order, so the row ends at 7.
            Assert.Equal(7, Query().Lookup(north).TakeOne().Size);
            var stale = new WidgetSize(tenant, north.RowKey) { Size = 6 };
            // The context carries a stale ETag for the row, so the conditional update is expected
            // to fail with UpdateConditionNotSatisfied.
            var e = await Assert.ThrowsAsync<AzureStorageException>(() => TableHelper.UpdateAndInsertEntityAsync("widgets", new List<TableServiceEntity> { stale }, new List<TableServiceEntity>(), SetETag(context, stale, "W/\"old\"")));
            Assert.Equal("UpdateConditionNotSatisfied", e.ErrorCodeName);
            // Site "north" with Name "a/1" gives the same row key as the existing North row, so
            // the insert fails. The count stays at 3 (North, South, West), which means "east" is
            // not written either.
            await Assert.ThrowsAsync<AzureStorageException>(() => Insert(new Widget { Site = "east", Name = "d" }, new Widget { Site = "north", Name = "a/1" }));
            Assert.Equal(3, Query().GetCount());
            // A negative span puts the cut-off in the future, so every row counts as not modified since.
            Query().CleanupAzureStorage(TimeSpan.FromMinutes(-1));
            // Cleanup is expected to mark the row's CleanupActivityStatus as "Complete".
            Assert.Equal("Complete", Query().Lookup(north).TakeOne().CleanupActivityStatus);

            // Deletes through the raw table operation instead of the store, and the lookup that
            // follows is then expected to return null.
            context.GetTable("widgets").Execute(Microsoft.WindowsAzure.Storage.Table.TableOperation.Delete(Query().Lookup(north).TakeOne()));
            Assert.Null(Query().Lookup(north).TakeOne());
        }

        private static AzureTableStorageContext SetETag(AzureTableStorageContext context, TableServiceEntity e, string etag)
        {
            // Setting the ETag and attaching the entity makes the next update through this context
            // carry that ETag as its condition.
            e.ETag = etag;
            context.AttachTo(e);
            return context;
        }

        [Fact]
        public async Task TakeCountBoundsQueriesAndPages()
        {
            await Insert(Enumerable.Range(0, 5).Select(i => new Widget { Site = "p", Name = "w" + i }).ToArray());
            Assert.StartsWith("w", Query().TakeOne().Name);
            Assert.Equal(3, Query().Take(3).Count());
            var pages = new List<int>();
            string token = null;
            do
            {
                // The page size is 2 and each callback stores the next token. Five rows give pages
                // of 2, 2 and 1, and the loop stops when the last page returns a null token.
                await Query().ExecuteAsync(token, 2, (rows, next) => { pages.Add(rows.Count()); token = next; });
            }
            while (token != null);

            Assert.Equal(new[] { 2, 2, 1 }, pages);
        }

        [Fact]
        public async Task LargeStringsLiveInBlobs()
        {
            await Insert(new Widget { Site = "x", Name = "big", Notes = new string('n', 70000) });
            var read = Query().TakeOne();
            // All 70000 characters are expected back, even though the value lives in a blob.
            Assert.Equal(70000, ((string)read.Notes).Length);
            var blobs = new BlobHelper(Env.Account()).GetContainer(tenant.ToContainerName()).ListBlockBlobsSegmented(10).BlobList;
            // The blob name begins with the kind, the row key "Widget_x_big" and the property name
            // "Notes", joined by underscores.
            Assert.StartsWith("Widget_Widget_x_big_Notes/", blobs.Single().Name);
        }

        [Fact]
        public void RowKeyRules()
        {
            // "NoRTH" is lower-cased to "north", and "/" and "#" in "a/b#c" each become "-".
            Assert.Equal("Widget_north_a-b-c", new Widget { Site = "NoRTH", Name = "a/b#c" }.CombinePrimaryKeyProperties());
            // A Name that is only whitespace is expected to count as missing, and the exception
            // names the property.
            var e = Assert.Throws<AzureStoragePrimaryKeyPropertyNullException>(() => new Widget { Site = "n", Name = " " }.CombinePrimaryKeyProperties());
            Assert.Equal("Name", e.PropertyName);
            // A helper built on development storage switches to the emulator rules. The finally
            // block builds one on the test account again, so the other tests don't run under those
            // rules.
            new TableHelper(AzureCloudStorageAccount.DevelopmentStorageAccount);
            try
            {
                // shortenForEmulator cuts "abcdefghijk" to its first 8 characters. The '|'
                // separator from the override joins the key values, while "Widget_" keeps its
                // underscore.
                Assert.Equal("Widget_abcdefgh|n", new ShortWidget { Site = "abcdefghijk", Name = "n" }.CombinePrimaryKeyProperties());
            }
            finally
            {
                new TableHelper(Env.Account());
            }
        }

        [RowKeySeparatorOverride('|')]
        public class ShortWidget : Widget
        {
            /// <summary>
            /// new hides the base Site, so this property carries shortenForEmulator but not
            /// caseInvariant.
            /// </summary>
            [PrimaryKey(0, shortenForEmulator: true)]
            public new string Site { get; set; }
        }
    }

    public class DsmsTests
    {
        [Fact]
        public void ConnectionStringFromSecrets()
        {
            var file = Path.Combine(Path.GetTempPath(), Env.Unique("dsms") + ".json");
            File.WriteAllText(file, @"{ ""ManagedStorageSecrets"": [ { ""SourceLocation"": ""https://dsms.test/storageaccounts/dsmsacct/key1"", ""AccountName"": ""dsmsacct"",
                ""Versions"": { ""v2"": { ""Version"": ""v2"", ""StorageSecret"": ""a2V5"" } } } ],
              ""AdHocSecrets"": [ { ""SourceLocation"": ""https://dsms.test/adhocsecrets/pw"", ""Versions"": { ""v1"": { ""Version"": ""v1"", ""Secret"": ""s3cret"" } } } ] }");
            // The variable holds for the whole process, so any later code that reads it gets this
            // file too.
            Environment.SetEnvironmentVariable("DSMS_SECRETS_FILE", file);
            var account = AzureCloudStorageAccount.FromConnectionString("dsms://https://dsms.test/storageaccounts/dsmsacct/key1;core.windows.net");
            // The account name and blob endpoint are expected to come from the dsmsacct entry and
            // the endpoint suffix given after the semicolon.
            Assert.Equal(("dsmsacct", "https://dsmsacct.blob.core.windows.net/"), (account.StorageAccountName, account.BlobEndpoint.ToString()));
            Assert.StartsWith("dsms://", account.ToConnectionString());
            // A SAS account written out with ToConnectionString and parsed back is expected to
            // keep its name and endpoint.
            var sas = AzureCloudStorageAccount.FromConnectionString(new AzureCloudStorageAccount("sasacct", "sv=1&sig=x", "core.windows.net").ToConnectionString());
            Assert.Equal(("sasacct", "https://sasacct.blob.core.windows.net/"), (sas.StorageAccountName, sas.BlobEndpoint.ToString()));
            Assert.Equal("s3cret", DsmsHelper.DsmsSecretProvider.Instance.GetSecret("https://dsms.test/adhocsecrets/pw"));
            // The connection string is expected to use the StorageSecret of version v2, together
            // with the given suffix.
            Assert.Equal("DefaultEndpointsProtocol=https;AccountName=dsmsacct;AccountKey=a2V5;EndpointSuffix=core.windows.net",
                DsmsHelper.DsmsSecretProvider.Instance.GetStorageAccountSecret(new Uri("https://dsms.test/storageaccounts/dsmsacct/key1"), "core.windows.net"));
            // A source location not in the file is expected to throw ArgumentException.
            Assert.Throws<ArgumentException>(() => DsmsHelper.DsmsSecretProvider.Instance.GetSecret("https://dsms.test/unknown/x"));
        }
    }
}
