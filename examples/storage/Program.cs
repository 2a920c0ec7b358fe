// Uses the storage helpers as a caller would, against the storage stand-in (data under STORAGE_STUB_ROOT).
using System;
using System.Collections.Generic;
using System.Linq;
using AzureStorageHelpers;
using LoggerInterface;

class Note : BaseTableServiceEntity
{
    /// <summary>
    /// Always reports "Note"; any value assigned to it is dropped.
    /// </summary>
    public override string KindOfEntity { get => "Note"; set { } }
    [PrimaryKey(0, caseInvariant: true)] public string Title { get; set; }
    public string Text { get; set; }
}

class Notes : TableCrudOperationsBase
{
    /// <summary>
    /// Every entity is mapped to the table "notes", whatever its type or tenant.
    /// </summary>
    public Notes(string tenant) : base(tenant, e => "notes") { }
}

static class Program
{
    static void Main()
    {
        AzureStorageHelperLibrary.Initialize(new DummyLogger());
        var account = AzureCloudStorageAccount.DevelopmentStorageAccount;
        // This only prints where the data lives; when the variable is unset, the fallback text is
        // printed as written and is not expanded.
        Console.WriteLine("store: " + (Environment.GetEnvironmentVariable("STORAGE_STUB_ROOT") ?? "$TMP/storage-stub"));

        var blobs = new BlobHelper(account);
        var container = blobs.CreateContainer("example");
        blobs.UploadTextBlob(container, "greetings/hello.txt", "hello, blob");
        Console.WriteLine("listed: " + string.Join(", ", container.ListBlockBlobsSegmented(100).BlobList.Select(b => $"{b.Name} ({b.Length} bytes)")));
        var blob = container.GetBlockBlob("greetings/hello.txt");
        // The lease id returned here is needed later to release the lease. While this lease is
        // held, the second AcquireLease below is expected to fail with LeaseAlreadyPresent.
        string leaseId = blob.AcquireLease();
        blob.FetchAttributes();
        Console.WriteLine($"leased: {leaseId}; second lease refused: {Refused(() => blob.AcquireLease())}");
        blob.ReleaseLease(leaseId);
        Console.WriteLine("downloaded: " + blobs.DownloadTextBlob(container, "greetings/hello.txt"));
        container.DeleteBlockBlobAndSnapshots("greetings/hello.txt");
        Console.WriteLine("exists after delete: " + container.BlockBlobExists("greetings/hello.txt"));

        var queue = new QueueHelper(account, "example-queue");
        queue.Create();
        queue.EnQueue("job 1");
        // DeleteMessage later takes this same message object, so it has to be kept until then.
        var message = queue.DeQueue();
        Console.WriteLine($"taken from queue: '{message.AsString}' (dequeue count {message.DequeueCount})");
        queue.DeleteMessage(message);
        Console.WriteLine("queue empty: " + queue.IsQueueEmpty());

        var tables = new TableHelper(account);
        // The first list is empty and the second holds two new notes. Wait blocks until both rows
        // are written, so the query below can read them.
        new Notes("tenant1").UpdateAndInsertEntityAsync(tables.GetNewTableStorageContext(), new List<Note>(),
            new List<BaseTableServiceEntity> { new Note { Title = "Shopping", Text = "milk" }, new Note { Title = "Work", Text = "report" } }).Wait();
        var query = new QueryExecutor<Note>(tables, "tenant1", t => "notes");
        // The context handed back here is kept for the delete further down.
        var rows = query.Execute(out var context);
        foreach (var n in rows)
        {
            Console.WriteLine($"row {n.PartitionKey}/{n.RowKey}: {n.Text}");
        }

        // Picks the single row whose Text is "report", which is the Work note written above.
        var work = new QueryExecutor<Note>(tables, "tenant1", t => "notes").Where(n => n.Text == "report").TakeOne();
        context.GetTable("notes").Execute(Microsoft.WindowsAzure.Storage.Table.TableOperation.Delete(work));
        Console.WriteLine("rows after delete: " + new QueryExecutor<Note>(tables, "tenant1", t => "notes").GetCount());
    }

    static bool Refused(Action a)
    {
        // Gives false when the action succeeds or fails with any other error code; exceptions of
        // other types are not caught and pass to the caller.
        try { a(); return false; } catch (AzureStorageException e) { return e.ErrorCodeName == "LeaseAlreadyPresent"; }
    }
}
