/*
 * Tests for the AzureStorageHelpers library: blob writes, page ranges and leases, queue visibility
 * and dequeue counts, and the rules that sort errors, build retry policies and wrap Service Bus
 * exceptions. Env's static constructor runs before any Env member is first used, so every test
 * that builds a helper from Env.Account() gets the storage root variable and the library's logger
 * set up first. Env.Unique gives each test its own container, queue or tenant name, so tests
 * sharing the storage root don't see each other's data. Env.Error builds the StorageException
 * inputs that the rule tests feed to the classification methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AzureStorageHelpers;
using LoggerInterface;
using Microsoft.ServiceBus.Messaging;
using Microsoft.WindowsAzure.Storage;
using Xunit;

namespace AzureStorageHelpers.Tests
{
    public static class Env
    {
        static Env()
        {
            // The root folder gets a new GUID in its name, so each test run has a folder of its
            // own. It is set before Initialize runs.
            Environment.SetEnvironmentVariable("STORAGE_STUB_ROOT", Path.Combine(Path.GetTempPath(), "ash-tests-" + Guid.NewGuid().ToString("N")));
            AzureStorageHelperLibrary.Initialize(new DummyLogger());
        }

        /// <summary>
        /// All accounts share one fixed key, and the name defaults to testacct.
        /// </summary>
        public static AzureCloudStorageAccount Account(string name = "testacct") => AzureCloudStorageAccount.Parse($"DefaultEndpointsProtocol=https;AccountName={name};AccountKey=a2V5");
        /// <summary>
        /// Adds the first 8 hex digits of a new GUID, so Unique("c") gives a 9-character name such
        /// as "c" plus 8 digits.
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// A null code leaves ExtendedErrorInformation null. The rule tests use that for the "no
        /// error code" cases, such as a bare 503 or 500.
        /// </summary>
        public static StorageException Error(int status, string code, string message = "failed") =>
            new StorageException(new RequestResult { HttpStatusCode = status, ExtendedErrorInformation = code == null ? null : new StorageExtendedErrorInformation { ErrorCode = code } }, message, null);
    }

    public class BlobTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own helper.
        /// </summary>
        private readonly BlobHelper helper = new BlobHelper(Env.Account());

        [Fact]
        public void BlockBlobUploadListDownloadDelete()
        {
            var container = helper.CreateContainer(Env.Unique("c"));
            helper.UploadTextBlob(container, "dir/a.txt", "hello");
            Assert.Equal("hello", helper.DownloadTextBlob(container, "dir/a.txt"));
            Assert.Equal(new[] { "dir/a.txt" }, container.ListBlockBlobsSegmented(10).BlobList.Select(b => b.Name));
            // The directory list is expected to hold the "dir/" prefix taken from the blob name
            // "dir/a.txt".
            Assert.Equal("dir/", container.ListBlobDirectoriesSegmented(10).BlobDirectoryList.Single().Prefix);
            // UploadTextBlob wrote the blob, but InsertTextBlob on the same name is expected to
            // fail with 409 BlobAlreadyExists rather than overwrite it.
            var e = Assert.Throws<AzureStorageException>(() => helper.InsertTextBlob(container, "dir/a.txt", "again"));
            Assert.Equal(HttpStatusCode.Conflict, e.StatusCode);
            Assert.Equal("BlobAlreadyExists", e.ErrorCodeName);
            container.DeleteBlockBlobAndSnapshots("dir/a.txt");
            Assert.False(helper.Exists(container, "dir/a.txt"));
        }

        [Fact]
        public void PageRangesAndDiffSinceSnapshot()
        {
            var container = helper.CreateContainer(Env.Unique("p"));
            var blob = container.CreatePageBlob("disk", 4096);
            blob.WritePages(new MemoryStream(new byte[1024]), 512);
            // 1024 bytes written at offset 512 give the inclusive range 512 to 512+1024-1 = 1535.
            Assert.Equal(new[] { (512L, 1535L) }, blob.GetPageRanges().Select(r => (r.StartOffset, r.EndOffset)));
            var snapshot = helper.CreatePageSnapshot(blob.AbsoluteUri);
            blob.WritePages(new MemoryStream(Enumerable.Repeat((byte)1, 512).ToArray()), 1024);
            blob.WritePages(new MemoryStream(new byte[512]), 3072);
            // Only pages written after the snapshot should appear: 512 bytes at 1024 give 1024 to
            // 1535, and 512 zero bytes at 3072 give 3072 to 3583. A write of zeros still counts as
            // a change.
            var diff = blob.GetPageRangesDiff(snapshot.SnapshotTime.Value);
            Assert.Equal(new[] { (1024L, 1535L), (3072L, 3583L) }, diff.Select(r => (r.StartOffset, r.EndOffset)));
            // The listing includes snapshots, so exactly one entry has a snapshot time.
            Assert.Single(container.ListPageBlobs(), b => b.SnapshotTime != null);
            container.DeletePageBlobAndSnapshots("disk");
            Assert.Empty(container.ListPageBlobs());
        }

        [Fact]
        public async Task LeaseIsExclusiveUntilReleased()
        {
            var container = helper.CreateContainer(Env.Unique("l"));
            var blob = container.CreateBlockBlob("lock", new byte[0]);
            // A timeout of 0 seconds means a second lease object is expected to give up at once
            // when the blob is already leased.
            var lease = new AutoRenewBlobLease(blob, shortLeaseRetryInterval: true, timeoutInSeconds: 0);
            string id = await lease.AcquireLeaseAsync();
            // While the auto-renewed lease is held, a plain AcquireLease on the same blob is
            // expected to fail with LeaseAlreadyPresent.
            var e = Assert.Throws<AzureStorageException>(() => blob.AcquireLease());
            Assert.Equal("LeaseAlreadyPresent", e.ErrorCodeName);
            blob.RenewLease(id);
            // Renewing with an id that doesn't match the held lease is expected to fail.
            Assert.Throws<AzureStorageException>(() => blob.RenewLease(Guid.NewGuid().ToString()));
            // A second lease with the same zero timeout is expected to end in a TimeoutException,
            // not a storage exception.
            await Assert.ThrowsAsync<TimeoutException>(() => new AutoRenewBlobLease(blob, true, 0).AcquireLeaseAsync());
            await lease.ReleaseLeaseAsync();
            // Only after the release can another caller take a lease.
            Assert.NotNull(blob.AcquireInfiniteLease());
        }
    }

    public class QueueTests
    {
        [Fact]
        public void AddTakeUpdateDelete()
        {
            var queue = new QueueHelper(Env.Account(), Env.Unique("q"));
            queue.Create();
            queue.EnQueue("first");
            queue.EnQueue("later", TimeSpan.FromHours(1));
            // The message delayed by an hour is still counted, so the count is 2.
            Assert.Equal(2, queue.ApproximateMessageCount());
            var m = queue.DeQueue(TimeSpan.FromMinutes(1));
            Assert.Equal(("first", 1), (m.AsString, m.DequeueCount));
            // Nothing is visible: "first" is hidden for the minute given to DeQueue, and "later"
            // for its hour.
            Assert.Null(queue.DeQueue());
            m.SetMessageContent("changed");
            // A zero visibility timeout makes the changed message visible again at once.
            queue.UpdateMessage(m, TimeSpan.Zero, updateContent: true);
            var again = queue.DeQueue();
            Assert.Equal(("changed", 2), (again.AsString, again.DequeueCount));
            // The second dequeue is expected to make the receipt held by m stale, so deleting
            // through m fails while deleting through again succeeds.
            Assert.Throws<AzureStorageException>(() => queue.DeleteMessage(m));
            queue.DeleteMessage(again);
            // The count of 1 left is the message delayed by an hour.
            Assert.Equal(1, queue.ApproximateMessageCount());
        }
    }

    public class RuleTests
    {
        [Fact]
        public void TransientErrors()
        {
            // The 503 sits inside a wrapper exception and has no error code, yet it counts as
            // busy, so inner exceptions are checked too.
            Assert.True(new Exception("outer", Env.Error(503, null)).IsAzureStorageServiceBusy());
            Assert.False(Env.Error(404, "BlobNotFound").IsAzureStorageServiceBusy());
            Assert.True(new WebException("t", WebExceptionStatus.Timeout).IsAzureStorageServiceBusy());
            Assert.True(new MessagingException("busy", isTransient: true).IsAzureStorageServiceBusy());
        }

        [Fact]
        public void RetryPolicies()
        {
            var linear = (Microsoft.WindowsAzure.Storage.RetryPolicies.LinearRetry)AzureStorageRetryPolicy.Retry(4, TimeSpan.FromSeconds(2)).PolicyToUse;
            Assert.Equal((4, TimeSpan.FromSeconds(2)), (linear.MaxAttempts, linear.DeltaBackoff));
            // For an argument of 2, the expected delta backoff is 30 seconds.
            var exp = (Microsoft.WindowsAzure.Storage.RetryPolicies.ExponentialRetry)AzureStorageRetryPolicy.RetryExponential(2).PolicyToUse;
            Assert.Equal(TimeSpan.FromSeconds(30), exp.DeltaBackoff);
        }

        [Fact]
        public void ErrorCodes()
        {
            Assert.Equal(StorageServiceErrorCode.BlobNotFound, Env.Error(404, "BlobNotFound").GetErrorCode());
            // A code not in the enum maps to NotMappedAddEnumValue, and a missing code maps to
            // Invalid.
            Assert.Equal(StorageServiceErrorCode.NotMappedAddEnumValue, Env.Error(400, "SomethingNew").GetErrorCode());
            Assert.Equal(StorageServiceErrorCode.Invalid, Env.Error(500, null).GetErrorCode());
            // The number before the colon in the message, 2 in "2:The specified…", becomes the
            // failed operation index. A message with no such number gives null.
            Assert.Equal(2u, new AzureStorageException(Env.Error(409, "EntityAlreadyExists", "2:The specified entity already exists.")).FailedOperationIndex);
            Assert.Null(new AzureStorageException(Env.Error(400, null, "Bad request")).FailedOperationIndex);
        }

        [Fact]
        public void MessagingErrorsAndRetry()
        {
            Assert.Throws<AzureStorageTransientErrorException>(() => ServiceBusUtilities.Invoke(() => throw new MessagingException("busy", isTransient: true), "op"));
            var e = Assert.Throws<AzureMessagingException>(() => ServiceBusUtilities.Invoke<int>(() => throw new MessagingException("lost", errorCode: AzureMessagingExceptionErrorCode.MessageLockLostException), "op"));
            Assert.Equal(AzureMessagingExceptionErrorCode.MessageLockLostException, e.ErrorCode);
            // An InvalidOperationException counts as transient only when its message equals
            // ServiceBusConstants.ConnectionClosingException. Any other message passes through
            // unchanged.
            Assert.Throws<AzureStorageTransientErrorException>(() => ServiceBusUtilities.Invoke(() => throw new InvalidOperationException(ServiceBusConstants.ConnectionClosingException), "op"));
            Assert.Throws<InvalidOperationException>(() => ServiceBusUtilities.Invoke(() => throw new InvalidOperationException("other"), "op"));
            int calls = 0;
            // The body runs exactly once: a non-transient AzureMessagingException is expected to
            // stop the default policy from retrying.
            Assert.Throws<AzureMessagingException>(() => ServiceBusConstants.DefaultServiceBusRetryPolicy.Execute(() => { calls++; ServiceBusUtilities.Invoke(() => throw new MessagingException("bad"), "op"); }));
            Assert.Equal(1, calls);
        }
    }
}
