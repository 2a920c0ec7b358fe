// Stand-in for Microsoft.WindowsAzure.Storage.Blob: containers are folders, blobs are the files in them; a "<file>.$meta" JSON file beside a blob keeps its type, metadata, lease, pages and sequence number; snapshots are copies named "<file>.$snap<ticks>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using Newtonsoft.Json;

namespace Microsoft.WindowsAzure.Storage.Blob
{
    [Flags] public enum BlobListingDetails { None = 0, Snapshots = 1, Metadata = 2, UncommittedBlobs = 4, Copy = 8, Deleted = 16, All = 31 }
    [Flags] public enum ContainerListingDetails { None = 0, Metadata = 1, All = 1 }
    [Flags] public enum SharedAccessBlobPermissions { None = 0, Read = 1, Write = 2, Delete = 4, List = 8, Add = 16, Create = 32 }
    public enum BlobContainerPublicAccessType { Off, Container, Blob, Unknown }
    public enum LeaseState { Unspecified, Available, Leased, Expired, Breaking, Broken }
    public enum LeaseStatus { Unspecified, Locked, Unlocked }
    public enum LeaseAction { Acquire, Renew, Release, Break, Change }
    public enum CopyStatus { Invalid, Pending, Success, Aborted, Failed }
    public enum DeleteSnapshotsOption { None, IncludeSnapshots, DeleteSnapshotsOnly }
    public enum SequenceNumberAction { Max, Update, Increment }
    public enum BlobType { Unspecified, PageBlob, BlockBlob, AppendBlob }

    public class BlobRequestOptions
    {
        public IRetryPolicy RetryPolicy { get; set; }
        public TimeSpan? MaximumExecutionTime { get; set; }
        public bool? DisableContentMD5Validation { get; set; }
    }

    public class SharedAccessBlobPolicy
    {
        public DateTimeOffset? SharedAccessStartTime { get; set; }
        public DateTimeOffset? SharedAccessExpiryTime { get; set; }
        public SharedAccessBlobPermissions Permissions { get; set; }
    }

    public class BlobContainerPermissions
    {
        public IDictionary<string, SharedAccessBlobPolicy> SharedAccessPolicies { get; } = new Dictionary<string, SharedAccessBlobPolicy>();
        public BlobContainerPublicAccessType PublicAccess { get; set; }
    }

    public class DeleteRetentionPolicy { public bool Enabled { get; set; } }
    public class ServiceProperties { public DeleteRetentionPolicy DeleteRetentionPolicy { get; set; } }
    public class BlobContinuationToken { public string NextMarker { get; set; } }
    public class CopyState { public CopyStatus Status { get; set; } }
    public class PageRange
    {
        public PageRange(long start, long end) { StartOffset = start; EndOffset = end; }
        public long StartOffset { get; }
        public long EndOffset { get; }
    }
    public class PageDiffRange : PageRange
    {
        public PageDiffRange(long start, long end, bool cleared) : base(start, end) { IsClearedPageRange = cleared; }
        public bool IsClearedPageRange { get; }
    }

    public class BlobProperties
    {
        public long Length { get; internal set; }
        public string ETag { get; internal set; }
        public DateTimeOffset? LastModified { get; internal set; }
        public LeaseState LeaseState { get; internal set; }
        public LeaseStatus LeaseStatus { get; internal set; }
        public long? PageBlobSequenceNumber { get; internal set; }
        public BlobType BlobType { get; internal set; }
    }

    public interface IListBlobItem { Uri Uri { get; } CloudBlobContainer Container { get; } }

    public class BlobResultSegment
    {
        public BlobResultSegment(IEnumerable<IListBlobItem> results, BlobContinuationToken token) { Results = results; ContinuationToken = token; }
        public IEnumerable<IListBlobItem> Results { get; }
        public BlobContinuationToken ContinuationToken { get; }
    }

    public class CloudBlobClient
    {
        public CloudBlobClient(Uri baseUri, StorageCredentials credentials) { BaseUri = baseUri; Credentials = credentials; }
        public Uri BaseUri { get; }
        public StorageCredentials Credentials { get; }
        /// <summary>
        /// Nothing in this stub reads these options, or the BlobRequestOptions and OperationContext
        /// passed to any call. So retries, timeouts and MD5 checks that the real client applies
        /// never happen.
        /// </summary>
        public BlobRequestOptions DefaultRequestOptions { get; } = new BlobRequestOptions();
        /// <summary>
        /// Always reports delete retention as disabled without consulting anything stored, unlike
        /// the real client, which fetches the account's settings from the service.
        /// </summary>
        public ServiceProperties GetServiceProperties() => new ServiceProperties { DeleteRetentionPolicy = new DeleteRetentionPolicy() };
        public CloudBlobContainer GetContainerReference(string name) => new CloudBlobContainer(new Uri(BaseUri.AbsoluteUri.TrimEnd('/') + "/" + name), Credentials);

        public IEnumerable<CloudBlobContainer> ListContainers(string prefix, ContainerListingDetails details, BlobRequestOptions options, OperationContext operationContext)
        {
            StubStore.Split(BaseUri, out var dir);
            return !Directory.Exists(dir) ? Enumerable.Empty<CloudBlobContainer>() : Directory.GetDirectories(dir).Select(Path.GetFileName)
                .Where(n => !n.StartsWith("$") && (prefix == null || n.StartsWith(prefix))).OrderBy(n => n, StringComparer.Ordinal).Select(GetContainerReference).ToList();
        }
    }

    public class CloudBlobContainer
    {
        public CloudBlobContainer(Uri containerUri) : this(containerUri, null) { }

        public CloudBlobContainer(Uri containerUri, StorageCredentials credentials)
        {
            Uri = StubStore.Base(containerUri);
            Credentials = credentials;
            if (Uri.IsFile) { Dir = Uri.LocalPath; }
            else { var rest = StubStore.Split(Uri, out var accountDir); Dir = Path.Combine(accountDir, rest[0]); }
        }

        internal string Dir { get; }
        internal StorageCredentials Credentials { get; }
        public Uri Uri { get; }
        public string Name => Path.GetFileName(Dir.TrimEnd('/'));

        public bool Exists(BlobRequestOptions requestOptions = null, OperationContext operationContext = null) => Directory.Exists(Dir);

        public bool CreateIfNotExists(BlobRequestOptions requestOptions = null, OperationContext operationContext = null)
        {
            if (Directory.Exists(Dir)) return false;
            Directory.CreateDirectory(Dir);
            return true;
        }

        public Task<bool> CreateIfNotExistsAsync(BlobRequestOptions requestOptions, OperationContext operationContext) => StubStore.Run(() => CreateIfNotExists());

        public void Delete(AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            if (!Directory.Exists(Dir)) throw StubStore.Error(HttpStatusCode.NotFound, "ContainerNotFound");
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// The permissions live only on this object: another reference to the same container, or
        /// another process, sees none, whereas the real client saves them on the service.
        /// </summary>
        public void SetPermissions(BlobContainerPermissions permissions) { Permissions = permissions; }
        internal BlobContainerPermissions Permissions { get; private set; }

        public string GetSharedAccessSignature(SharedAccessBlobPolicy policy, string groupPolicyIdentifier = null)
        {
            var p = groupPolicyIdentifier != null && Permissions != null && Permissions.SharedAccessPolicies.TryGetValue(groupPolicyIdentifier, out var stored) ? stored : policy;
            return StubStore.Sas("c", p.SharedAccessExpiryTime, CloudBlob.Perms(p.Permissions)) + (groupPolicyIdentifier != null ? "&si=" + groupPolicyIdentifier : "");
        }

        public CloudBlockBlob GetBlockBlobReference(string blobName) => new CloudBlockBlob(this, blobName, null);
        public CloudPageBlob GetPageBlobReference(string blobName) => new CloudPageBlob(this, blobName, null);
        public CloudAppendBlob GetAppendBlobReference(string blobName) => new CloudAppendBlob(this, blobName, null);
        public CloudBlobDirectory GetDirectoryReference(string relativeAddress) => new CloudBlobDirectory(this, relativeAddress.TrimEnd('/') + "/");

        public IEnumerable<IListBlobItem> ListBlobs(string prefix = null, bool useFlatBlobListing = false, BlobListingDetails blobListingDetails = BlobListingDetails.None,
            BlobRequestOptions requestOptions = null, OperationContext operationContext = null) => List(prefix, useFlatBlobListing, blobListingDetails);

        public BlobResultSegment ListBlobsSegmented(string prefix, bool useFlatBlobListing, BlobListingDetails blobListingDetails, int? maxResults,
            BlobContinuationToken currentToken, BlobRequestOptions options, OperationContext operationContext)
        {
            var all = List(prefix, useFlatBlobListing, blobListingDetails);
            int skip = currentToken == null ? 0 : int.Parse(currentToken.NextMarker), take = maxResults ?? 5000;
            var page = all.Skip(skip).Take(take).ToList();
            return new BlobResultSegment(page, skip + take < all.Count ? new BlobContinuationToken { NextMarker = (skip + take).ToString() } : null);
        }

        private static readonly Regex SnapName = new Regex(@"\.\$snap(\d+)$");

        internal List<IListBlobItem> List(string prefix, bool flat, BlobListingDetails details)
        {
            if (!Directory.Exists(Dir)) throw StubStore.Error(HttpStatusCode.NotFound, "ContainerNotFound");
            prefix = prefix ?? "";
            var items = new List<IListBlobItem>();
            var dirs = new HashSet<string>();
            foreach (var file in Directory.GetFiles(Dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var name = file.Substring(Dir.TrimEnd('/').Length + 1).Replace('\\', '/');
                if (name.EndsWith(".$meta") || !name.StartsWith(prefix)) continue;
                var snap = SnapName.Match(name);
                if (snap.Success && (details & BlobListingDetails.Snapshots) == 0) continue;
                var slash = name.IndexOf('/', prefix.Length);
                if (!flat && slash >= 0)
                {
                    if (dirs.Add(name.Substring(0, slash + 1))) items.Add(GetDirectoryReference(name.Substring(0, slash + 1)));
                    continue;
                }
                DateTimeOffset? time = null;
                if (snap.Success) { time = new DateTimeOffset(long.Parse(snap.Groups[1].Value), TimeSpan.Zero); name = name.Substring(0, snap.Index); }
                var type = CloudBlob.LoadMeta(file).Type;
                CloudBlob blob = type == BlobType.PageBlob ? new CloudPageBlob(this, name, time) : type == BlobType.AppendBlob ? (CloudBlob)new CloudAppendBlob(this, name, time) : new CloudBlockBlob(this, name, time);
                blob.Fill(file);
                items.Add(blob);
            }
            return items;
        }
    }

    public class CloudBlobDirectory : IListBlobItem
    {
        internal CloudBlobDirectory(CloudBlobContainer container, string prefix) { Container = container; Prefix = prefix; }
        public CloudBlobContainer Container { get; }
        public string Prefix { get; }
        public Uri Uri => new Uri(Container.Uri.AbsoluteUri + "/" + Prefix);
        public IEnumerable<IListBlobItem> ListBlobs(bool useFlatBlobListing = false, BlobListingDetails blobListingDetails = BlobListingDetails.None,
            BlobRequestOptions requestOptions = null, OperationContext operationContext = null) => Container.List(Prefix, useFlatBlobListing, blobListingDetails);
    }

    /// <summary>What the stand-in keeps beside a blob.</summary>
    internal class BlobMeta
    {
        public BlobType Type = BlobType.BlockBlob;
        public Dictionary<string, string> Metadata = new Dictionary<string, string>();
        public string LeaseId;
        public DateTime? LeaseUntil;
        public int LeaseSeconds;
        public bool LeaseBroken;
        public SortedSet<long> Pages = new SortedSet<long>();
        public long Sequence;
        public CopyStatus? Copy;
    }

    public abstract class CloudBlob : IListBlobItem
    {
        internal const int Page = 512;
        /// <summary>
        /// Uncommitted blocks live only in this process's memory, keyed by file path and block id.
        /// They are lost on restart and unseen by other processes, whereas the service keeps them
        /// with the blob.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Blocks = new Dictionary<string, byte[]>();

        internal CloudBlob(CloudBlobContainer container, string name, DateTimeOffset? snapshotTime)
        {
            Container = container; Name = name; SnapshotTime = snapshotTime;
        }

        /// <summary>A blob URI: the last part is the name for file:// URIs, else the part after the container; "snapshot=" in the query picks a snapshot.</summary>
        internal CloudBlob(Uri blobUri, DateTimeOffset? snapshotTime, StorageCredentials credentials)
        {
            var b = StubStore.Base(blobUri);
            if (b.IsFile) { Container = new CloudBlobContainer(new Uri(Path.GetDirectoryName(b.LocalPath)), credentials); Name = Path.GetFileName(b.LocalPath); }
            else
            {
                var segs = b.AbsolutePath.Trim('/').Split('/');
                int n = StubStore.PathStyle(b) ? 2 : 1;
                Container = new CloudBlobContainer(new Uri(b.GetLeftPart(UriPartial.Authority) + "/" + string.Join("/", segs.Take(n))), credentials);
                Name = Uri.UnescapeDataString(string.Join("/", segs.Skip(n)));
            }
            var snap = Regex.Match(blobUri.Query, @"snapshot=([^&]+)");
            SnapshotTime = snapshotTime ?? (snap.Success ? DateTimeOffset.Parse(Uri.UnescapeDataString(snap.Groups[1].Value)).ToUniversalTime() : (DateTimeOffset?)null);
        }

        public CloudBlobContainer Container { get; }
        public string Name { get; }
        public DateTimeOffset? SnapshotTime { get; }
        public Uri Uri => new Uri(Container.Uri.AbsoluteUri + "/" + string.Join("/", Name.Split('/').Select(Uri.EscapeDataString)));
        public Uri SnapshotQualifiedUri => SnapshotTime == null ? Uri : new Uri(Uri.AbsoluteUri + "?snapshot=" + SnapshotTime.Value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"));
        public BlobProperties Properties { get; } = new BlobProperties();
        public IDictionary<string, string> Metadata { get; private set; } = new Dictionary<string, string>();
        public CopyState CopyState { get; private set; }

        internal string FilePath => Path.Combine(Container.Dir, Name.Replace('/', Path.DirectorySeparatorChar)) + (SnapshotTime == null ? "" : ".$snap" + SnapshotTime.Value.UtcTicks);
        internal static BlobMeta LoadMeta(string file) => File.Exists(file + ".$meta") ? JsonConvert.DeserializeObject<BlobMeta>(File.ReadAllText(file + ".$meta")) : new BlobMeta();
        internal BlobMeta Meta => LoadMeta(FilePath);
        internal void Save(BlobMeta meta) => File.WriteAllText(FilePath + ".$meta", JsonConvert.SerializeObject(meta));
        internal bool FileExists => File.Exists(FilePath);
        /// <summary>
        /// Only the read, write, delete and list bits become letters; Add and Create are left out
        /// of the signature, unlike the real client, which writes them too.
        /// </summary>
        internal static string Perms(SharedAccessBlobPermissions p) => new string("rwdl".Where((c, i) => ((int)p & (1 << i)) != 0).ToArray());

        internal void Fill(string file)
        {
            var info = new FileInfo(file);
            var meta = LoadMeta(file);
            bool leased = meta.LeaseId != null && !meta.LeaseBroken && (meta.LeaseUntil == null || meta.LeaseUntil > DateTime.UtcNow);
            Properties.Length = info.Length;
            Properties.LastModified = new DateTimeOffset(info.LastWriteTimeUtc);
            // The ETag comes from the file's last-write time, so two writes landing in the same
            // tick give the same ETag, while the service changes it on every write.
            Properties.ETag = "\"0x" + info.LastWriteTimeUtc.Ticks.ToString("X") + "\"";
            Properties.LeaseState = leased ? LeaseState.Leased : meta.LeaseBroken ? LeaseState.Broken : meta.LeaseId != null ? LeaseState.Expired : LeaseState.Available;
            Properties.LeaseStatus = leased ? LeaseStatus.Locked : LeaseStatus.Unlocked;
            Properties.BlobType = meta.Type;
            Properties.PageBlobSequenceNumber = meta.Type == BlobType.PageBlob ? meta.Sequence : (long?)null;
            Metadata = new Dictionary<string, string>(meta.Metadata);
            CopyState = meta.Copy == null ? null : new CopyState { Status = meta.Copy.Value };
        }

        /// <summary>Checks the blob's existence, ETag and lease against the access condition; a write must carry the active lease.</summary>
        internal BlobMeta Check(AccessCondition ac, bool write, bool mustExist = true)
        {
            bool exists;
            lock (StubStore.Lock) exists = FileExists;
            if (!Directory.Exists(Container.Dir)) throw StubStore.Error(HttpStatusCode.NotFound, "ContainerNotFound");
            if (mustExist && !exists) throw StubStore.Error(HttpStatusCode.NotFound, "BlobNotFound");
            var meta = exists ? Meta : new BlobMeta();
            if (ac?.IfNoneMatchETag == "*" && exists) throw StubStore.Error(HttpStatusCode.Conflict, "BlobAlreadyExists");
            if (exists) Fill(FilePath);
            if (ac?.IfMatchETag != null && (!exists || ac.IfMatchETag != "*" && ac.IfMatchETag != Properties.ETag)) throw StubStore.Error(HttpStatusCode.PreconditionFailed, "ConditionNotMet");
            bool leased = exists && Properties.LeaseState == LeaseState.Leased;
            if (write && leased && ac?.LeaseId == null) throw StubStore.Error(HttpStatusCode.PreconditionFailed, "LeaseIdMissing");
            if (ac?.LeaseId != null && !leased) throw StubStore.Error(HttpStatusCode.PreconditionFailed, "LeaseNotPresentWithBlobOperation");
            if (ac?.LeaseId != null && ac.LeaseId != meta.LeaseId) throw StubStore.Error(HttpStatusCode.PreconditionFailed, "LeaseIdMismatchWithBlobOperation");
            return meta;
        }

        internal void Write(byte[] data, AccessCondition ac, BlobType type)
        {
            lock (StubStore.Lock)
            {
                var meta = Check(ac, true, false);
                meta.Type = type;
                // Metadata set on this object is merged into what the blob already had, so keys
                // from an earlier upload survive; the service replaces a blob's metadata on
                // upload.
                foreach (var kv in Metadata) meta.Metadata[kv.Key] = kv.Value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllBytes(FilePath, data);
                Save(meta);
                Fill(FilePath);
            }
        }

        public void FetchAttributes(AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null) { Check(accessCondition, false); }
        public Task FetchAttributesAsync() => StubStore.Run(() => FetchAttributes());
        public Task FetchAttributesAsync(AccessCondition accessCondition, BlobRequestOptions options, OperationContext operationContext) => StubStore.Run(() => FetchAttributes(accessCondition));
        public bool Exists(BlobRequestOptions options = null, OperationContext operationContext = null) => FileExists;

        public string GetSharedAccessSignature(SharedAccessBlobPolicy policy) => StubStore.Sas("b", policy.SharedAccessExpiryTime, Perms(policy.Permissions));

        public void SetMetadata(AccessCondition accessCondition = null, BlobRequestOptions requestOptions = null, OperationContext operationContext = null)
        {
            lock (StubStore.Lock)
            {
                var metadata = new Dictionary<string, string>(Metadata);
                var meta = Check(accessCondition, true);
                meta.Metadata = metadata;
                Save(meta);
                File.SetLastWriteTimeUtc(FilePath, DateTime.UtcNow);
                Fill(FilePath);
            }
        }

        public Task SetMetadataAsync(AccessCondition accessCondition, BlobRequestOptions requestOptions, OperationContext operationContext) => StubStore.Run(() => SetMetadata(accessCondition));

        public int DownloadRangeToByteArray(byte[] target, int index, long? blobOffset, long? length, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            Check(accessCondition, false);
            using (var fs = File.OpenRead(FilePath))
            {
                fs.Position = blobOffset ?? 0;
                // An offset at or past the end makes want zero or negative and returns 0 bytes,
                // where the service answers 416 for a range starting beyond the blob.
                int want = (int)Math.Min(length ?? fs.Length - fs.Position, fs.Length - fs.Position), read = 0;
                while (read < want) { int n = fs.Read(target, index + read, want - read); if (n == 0) break; read += n; }
                return read;
            }
        }

        public Task<int> DownloadRangeToByteArrayAsync(byte[] target, int index, long? blobOffset, long? length, AccessCondition accessCondition, BlobRequestOptions options, OperationContext operationContext) =>
            StubStore.Run(() => DownloadRangeToByteArray(target, index, blobOffset, length, accessCondition));

        public void DownloadToStream(Stream target, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            Check(accessCondition, false);
            using (var fs = File.OpenRead(FilePath)) fs.CopyTo(target);
        }

        public Task DownloadToStreamAsync(Stream target, AccessCondition accessCondition, BlobRequestOptions options, OperationContext operationContext) => StubStore.Run(() => DownloadToStream(target, accessCondition));

        public void Delete(DeleteSnapshotsOption deleteSnapshotsOption = DeleteSnapshotsOption.None, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            lock (StubStore.Lock)
            {
                Check(accessCondition, true);
                var snaps = SnapshotTime != null ? new string[0] : Directory.GetFiles(Path.GetDirectoryName(FilePath), Path.GetFileName(FilePath) + ".$snap*").Where(f => !f.EndsWith(".$meta")).ToArray();
                if (snaps.Length > 0 && deleteSnapshotsOption == DeleteSnapshotsOption.None) throw StubStore.Error(HttpStatusCode.Conflict, "SnapshotsPresent");
                foreach (var f in snaps) { File.Delete(f); File.Delete(f + ".$meta"); }
                if (deleteSnapshotsOption == DeleteSnapshotsOption.DeleteSnapshotsOnly) return;
                File.Delete(FilePath);
                File.Delete(FilePath + ".$meta");
            }
        }

        public bool DeleteIfExists(DeleteSnapshotsOption deleteSnapshotsOption = DeleteSnapshotsOption.None, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            if (!FileExists) return false;
            Delete(deleteSnapshotsOption, accessCondition);
            return true;
        }

        public Task<bool> DeleteIfExistsAsync(DeleteSnapshotsOption deleteSnapshotsOption, AccessCondition accessCondition, BlobRequestOptions options, OperationContext operationContext) =>
            StubStore.Run(() => DeleteIfExists(deleteSnapshotsOption, accessCondition));

        /// <summary>A null lease time is an infinite lease; a lease held by another id gives 409 LeaseAlreadyPresent.</summary>
        public string AcquireLease(TimeSpan? leaseTime, string proposedLeaseId, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            lock (StubStore.Lock)
            {
                var meta = Check(accessCondition, false);
                // Any duration is accepted, while the service takes only 15 to 60 seconds or an
                // infinite lease.
                if (Properties.LeaseState == LeaseState.Leased && meta.LeaseId != proposedLeaseId) throw StubStore.Error(HttpStatusCode.Conflict, "LeaseAlreadyPresent");
                meta.LeaseId = proposedLeaseId ?? Guid.NewGuid().ToString();
                meta.LeaseSeconds = (int)(leaseTime?.TotalSeconds ?? -1);
                meta.LeaseUntil = leaseTime == null ? (DateTime?)null : DateTime.UtcNow + leaseTime.Value;
                meta.LeaseBroken = false;
                Save(meta);
                return meta.LeaseId;
            }
        }

        public Task<string> AcquireLeaseAsync(TimeSpan? leaseTime, string proposedLeaseId, AccessCondition accessCondition, BlobRequestOptions options, OperationContext operationContext) =>
            StubStore.Run(() => AcquireLease(leaseTime, proposedLeaseId, accessCondition));

        private void ChangeLease(AccessCondition accessCondition, bool renew)
        {
            lock (StubStore.Lock)
            {
                var meta = Meta;
                if (!FileExists) throw StubStore.Error(HttpStatusCode.NotFound, "BlobNotFound");
                if (meta.LeaseId == null || meta.LeaseBroken && renew) throw StubStore.Error(HttpStatusCode.Conflict, "LeaseNotPresentWithLeaseOperation");
                if (meta.LeaseId != accessCondition?.LeaseId) throw StubStore.Error(HttpStatusCode.Conflict, "LeaseIdMismatchWithLeaseOperation");
                if (renew) meta.LeaseUntil = meta.LeaseSeconds < 0 ? (DateTime?)null : DateTime.UtcNow.AddSeconds(meta.LeaseSeconds);
                else { meta.LeaseId = null; meta.LeaseUntil = null; }
                Save(meta);
            }
        }

        public void RenewLease(AccessCondition accessCondition, BlobRequestOptions options = null, OperationContext operationContext = null) => ChangeLease(accessCondition, true);
        public void ReleaseLease(AccessCondition accessCondition, BlobRequestOptions options = null, OperationContext operationContext = null) => ChangeLease(accessCondition, false);
        public Task RenewLeaseAsync(AccessCondition accessCondition, BlobRequestOptions options, OperationContext operationContext) => StubStore.Run(() => RenewLease(accessCondition));
        public Task ReleaseLeaseAsync(AccessCondition accessCondition, BlobRequestOptions options, OperationContext operationContext) => StubStore.Run(() => ReleaseLease(accessCondition));

        /// <summary>Breaks at once: the remaining time is always zero.</summary>
        public TimeSpan BreakLease(TimeSpan? breakPeriod = null, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            lock (StubStore.Lock)
            {
                // The break period and the access condition are both ignored. The lease counts as
                // broken at once and never shows Breaking, while the service keeps it breaking
                // until the period ends.
                var meta = Check(null, false);
                if (meta.LeaseId == null) throw StubStore.Error(HttpStatusCode.Conflict, "LeaseNotPresentWithLeaseOperation");
                meta.LeaseBroken = true;
                Save(meta);
                return TimeSpan.Zero;
            }
        }

        public Task<TimeSpan> BreakLeaseAsync(TimeSpan? breakPeriod, AccessCondition accessCondition, BlobRequestOptions options, OperationContext operationContext) => StubStore.Run(() => BreakLease(breakPeriod, accessCondition));

        internal T Snapshot<T>(IDictionary<string, string> metadata, Func<DateTimeOffset, T> make) where T : CloudBlob
        {
            lock (StubStore.Lock)
            {
                // The access condition given to CreateSnapshot is never checked, unlike on the
                // service.
                var meta = Check(null, false);
                var snap = make(new DateTimeOffset(DateTime.UtcNow));
                File.Copy(FilePath, snap.FilePath);
                if (metadata != null) meta.Metadata = new Dictionary<string, string>(metadata);
                meta.LeaseId = null;
                snap.Save(meta);
                return snap;
            }
        }

        /// <summary>
        /// The copy finishes before returning and is marked Success at once, where the service may
        /// report Pending. The destination gets the source's meta file with the lease cleared, so a
        /// lease the destination held is dropped, though the service keeps it. This overload
        /// returns nothing, while the real StartCopy returns the copy id.
        /// </summary>
        public void StartCopy(CloudBlob source, AccessCondition sourceAccessCondition = null, AccessCondition destAccessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            lock (StubStore.Lock)
            {
                var meta = source.Check(sourceAccessCondition, false);
                Check(destAccessCondition, true, false);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.Copy(source.FilePath, FilePath, true);
                meta.Copy = CopyStatus.Success;
                meta.LeaseId = null;
                Save(meta);
            }
        }

        public Task<string> StartCopyAsync(CloudBlob source) => StubStore.Run(() => { StartCopy(source); return Guid.NewGuid().ToString(); });

        internal static byte[] ReadAll(Stream s) { var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray(); }

        internal void PutBlock(string blockId, Stream data) { lock (Blocks) Blocks[FilePath + "|" + blockId] = ReadAll(data); }

        internal byte[] TakeBlocks(IEnumerable<string> ids)
        {
            // A list naming an unknown or already committed block throws KeyNotFoundException
            // rather than a storage error, since committed blocks are removed from memory and
            // cannot be listed again as the service allows.
            lock (Blocks) return ids.SelectMany(id => { var b = Blocks[FilePath + "|" + id]; Blocks.Remove(FilePath + "|" + id); return b; }).ToArray();
        }
    }

    public class CloudBlockBlob : CloudBlob
    {
        internal CloudBlockBlob(CloudBlobContainer c, string name, DateTimeOffset? snapshot) : base(c, name, snapshot) { }
        public CloudBlockBlob(Uri blobAbsoluteUri) : base(blobAbsoluteUri, null, null) { }
        public CloudBlockBlob(Uri blobAbsoluteUri, StorageCredentials credentials) : base(blobAbsoluteUri, null, credentials) { }
        public CloudBlockBlob(Uri blobAbsoluteUri, DateTimeOffset? snapshotTime, StorageCredentials credentials) : base(blobAbsoluteUri, snapshotTime, credentials) { }

        public void UploadFromByteArray(byte[] buffer, int index, int count, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null) =>
            Write(buffer.Skip(index).Take(count).ToArray(), accessCondition, BlobType.BlockBlob);
        public void UploadFromStream(Stream source, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null) => Write(ReadAll(source), accessCondition, BlobType.BlockBlob);
        public Task UploadFromStreamAsync(Stream source, AccessCondition accessCondition, BlobRequestOptions options, OperationContext operationContext) => StubStore.Run(() => UploadFromStream(source, accessCondition));
        public void UploadFromFile(string path, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null) => Write(File.ReadAllBytes(path), accessCondition, BlobType.BlockBlob);
        public void UploadText(string content, Encoding encoding = null, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null) =>
            Write((encoding ?? Encoding.UTF8).GetBytes(content), accessCondition, BlobType.BlockBlob);
        public Task UploadTextAsync(string content, Encoding encoding, AccessCondition accessCondition, BlobRequestOptions options, OperationContext operationContext) => StubStore.Run(() => UploadText(content, encoding, accessCondition));
        /// <summary>
        /// The MD5 and the access condition are ignored, so neither a wrong hash nor a missing
        /// lease makes the block fail, as they would on the service.
        /// </summary>
        public void PutBlock(string blockId, Stream blockData, string contentMD5, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null) => PutBlock(blockId, blockData);
        public void PutBlockList(IEnumerable<string> blockList) => Write(TakeBlocks(blockList), null, BlobType.BlockBlob);
        public CloudBlockBlob CreateSnapshot(IDictionary<string, string> metadata = null, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null) =>
            Snapshot(metadata, t => new CloudBlockBlob(Container, Name, t));
    }

    public class CloudAppendBlob : CloudBlob
    {
        internal CloudAppendBlob(CloudBlobContainer c, string name, DateTimeOffset? snapshot) : base(c, name, snapshot) { }
        public void CreateOrReplace(AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null) => Write(new byte[0], accessCondition, BlobType.AppendBlob);

        public void AppendFromStream(Stream source, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            lock (StubStore.Lock)
            {
                Check(accessCondition, true);
                // The blob type is not checked, so appending to a block or page blob just grows
                // the file, where the service answers InvalidBlobType. No block size or count
                // limit applies either.
                using (var fs = new FileStream(FilePath, FileMode.Append)) source.CopyTo(fs);
                Fill(FilePath);
            }
        }
    }

    public class CloudPageBlob : CloudBlob
    {
        internal CloudPageBlob(CloudBlobContainer c, string name, DateTimeOffset? snapshot) : base(c, name, snapshot) { }
        public CloudPageBlob(Uri blobAbsoluteUri) : base(blobAbsoluteUri, null, null) { }
        public CloudPageBlob(Uri blobAbsoluteUri, StorageCredentials credentials) : base(blobAbsoluteUri, null, credentials) { }
        public CloudPageBlob(Uri blobAbsoluteUri, DateTimeOffset? snapshotTime, StorageCredentials credentials) : base(blobAbsoluteUri, snapshotTime, credentials) { }

        public void Create(long size, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            if (size % Page != 0) throw StubStore.Error(HttpStatusCode.BadRequest, "InvalidHeaderValue");
            // Create writes zeros but keeps the pages and sequence number saved in an old meta
            // file. Recreating a page blob therefore still lists its earlier pages, whereas the
            // service starts the new blob with none.
            Write(new byte[size], accessCondition, BlobType.PageBlob);
        }

        private void Pages(AccessCondition ac, Action<FileStream, BlobMeta> change)
        {
            lock (StubStore.Lock)
            {
                // The blob type is not checked here either, so page operations on a block blob go
                // through.
                var meta = Check(ac, true);
                using (var fs = new FileStream(FilePath, FileMode.Open)) change(fs, meta);
                Save(meta);
                Fill(FilePath);
            }
        }

        /// <summary>Offset and length must be multiples of 512 and inside the blob.</summary>
        public void WritePages(Stream pageData, long startOffset, string contentMD5 = null, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            var data = ReadAll(pageData);
            Pages(accessCondition, (fs, meta) =>
            {
                // No size limit is checked for one call, while the service caps a single page
                // write at 4 MiB.
                if (startOffset % Page != 0 || data.Length % Page != 0 || startOffset + data.Length > fs.Length) throw StubStore.Error(HttpStatusCode.RequestedRangeNotSatisfiable, "InvalidPageRange");
                fs.Position = startOffset;
                fs.Write(data, 0, data.Length);
                for (long p = startOffset / Page; p < (startOffset + data.Length) / Page; p++) meta.Pages.Add(p);
            });
        }

        public void Resize(long size, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null) =>
            Pages(accessCondition, (fs, meta) => { fs.SetLength(size); meta.Pages.RemoveWhere(p => p >= size / Page); });

        public void SetSequenceNumber(SequenceNumberAction sequenceNumberAction, long? sequenceNumber, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null) =>
            Pages(accessCondition, (fs, meta) => meta.Sequence = sequenceNumberAction == SequenceNumberAction.Increment ? meta.Sequence + 1
                : sequenceNumberAction == SequenceNumberAction.Update ? sequenceNumber.Value : Math.Max(meta.Sequence, sequenceNumber.Value));

        private static IEnumerable<T> Ranges<T>(IEnumerable<long> pages, Func<long, long, T> make)
        {
            long start = -1, last = -2;
            foreach (var p in pages)
            {
                if (p != last + 1) { if (start >= 0) yield return make(start * Page, (last + 1) * Page - 1); start = p; }
                last = p;
            }
            if (start >= 0) yield return make(start * Page, (last + 1) * Page - 1);
        }

        private IEnumerable<long> Window(IEnumerable<long> pages, long? offset, long? length) =>
            pages.Where(p => offset == null || (p + 1) * Page > offset && (length == null || p * Page < offset + length));

        public IEnumerable<PageRange> GetPageRanges(long? offset = null, long? length = null, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null) =>
            Ranges(Window(Check(accessCondition, false).Pages, offset, length), (s, e) => new PageRange(s, e)).ToList();

        /// <summary>Pages written since the snapshot (or written with other bytes), and pages the snapshot had that are gone now (cleared).</summary>
        public IEnumerable<PageDiffRange> GetPageRangesDiff(DateTimeOffset previousSnapshotTime, long? offset = null, long? length = null, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            var now = Check(accessCondition, false);
            var snap = new CloudPageBlob(Container, Name, previousSnapshotTime);
            if (!snap.FileExists) throw StubStore.Error(HttpStatusCode.NotFound, "BlobNotFound");
            byte[] a = File.ReadAllBytes(FilePath), b = File.ReadAllBytes(snap.FilePath);
            bool same(long p) => p * Page + Page <= b.Length && a.Skip((int)(p * Page)).Take(Page).SequenceEqual(b.Skip((int)(p * Page)).Take(Page));
            // A page written again with the same bytes does not count as changed here, while the
            // service reports every page written since the snapshot.
            var changed = Ranges(Window(now.Pages.Where(p => !snap.Meta.Pages.Contains(p) || !same(p)), offset, length), (s, e) => new PageDiffRange(s, e, false));
            var cleared = Ranges(Window(snap.Meta.Pages.Where(p => !now.Pages.Contains(p)), offset, length), (s, e) => new PageDiffRange(s, e, true));
            return changed.Concat(cleared).OrderBy(r => r.StartOffset).ToList();
        }

        public CloudPageBlob CreateSnapshot(IDictionary<string, string> metadata = null, AccessCondition accessCondition = null, BlobRequestOptions options = null, OperationContext operationContext = null) =>
            Snapshot(metadata, t => new CloudPageBlob(Container, Name, t));
    }
}
