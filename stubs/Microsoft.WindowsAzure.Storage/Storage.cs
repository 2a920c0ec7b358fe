// Stand-in for the Microsoft.WindowsAzure.Storage client (account, credentials, errors, retry policies): a store kept as files under one folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;

namespace Microsoft.WindowsAzure.Storage
{
    public class StorageExtendedErrorInformation { public string ErrorCode { get; set; } public string ErrorMessage { get; set; } }

    public class RequestResult
    {
        public int HttpStatusCode { get; set; }
        public string ErrorCode { get; set; }
        public StorageExtendedErrorInformation ExtendedErrorInformation { get; set; }
        public string ServiceRequestID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public Exception Exception { get; set; }
    }

    public class StorageException : Exception
    {
        public StorageException(RequestResult res, string message, Exception inner) : base(message, inner) { RequestInformation = res; }
        public RequestResult RequestInformation { get; }
    }

    public class RequestEventArgs : EventArgs { }

    public class OperationContext
    {
        public string ClientRequestID { get; set; }
        /// <summary>
        /// Nothing in this stub raises Retrying or adds to RequestResults, so LastResult stays
        /// null, while the real client records one RequestResult per attempt and raises Retrying
        /// before each retry.
        /// </summary>
        public event EventHandler<RequestEventArgs> Retrying;
        public IList<RequestResult> RequestResults { get; } = new List<RequestResult>();
        public RequestResult LastResult => RequestResults.LastOrDefault();
    }

    public class AccessCondition
    {
        public string LeaseId { get; set; }
        public string IfMatchETag { get; set; }
        public string IfNoneMatchETag { get; set; }
        public static AccessCondition GenerateIfNotExistsCondition() => new AccessCondition { IfNoneMatchETag = "*" };
        public static AccessCondition GenerateIfMatchCondition(string etag) => new AccessCondition { IfMatchETag = etag };
        public static AccessCondition GenerateIfNoneMatchCondition(string etag) => new AccessCondition { IfNoneMatchETag = etag };
    }

    public class SharedAccessAccountPolicy { public DateTimeOffset? SharedAccessExpiryTime { get; set; } }

    public class CloudStorageAccount
    {
        public CloudStorageAccount(StorageCredentials credentials, Uri blobEndpoint, Uri queueEndpoint, Uri tableEndpoint, Uri fileEndpoint)
        {
            Credentials = credentials; BlobEndpoint = blobEndpoint; QueueEndpoint = queueEndpoint; TableEndpoint = tableEndpoint; FileEndpoint = fileEndpoint;
        }

        public CloudStorageAccount(StorageCredentials credentials, string accountName, string endpointSuffix, bool useHttps)
            : this(credentials, Endpoint(useHttps, accountName, "blob", endpointSuffix), Endpoint(useHttps, accountName, "queue", endpointSuffix),
                   Endpoint(useHttps, accountName, "table", endpointSuffix), Endpoint(useHttps, accountName, "file", endpointSuffix))
        {
            EndpointSuffix = endpointSuffix;
        }

        private static Uri Endpoint(bool https, string account, string service, string suffix) => new Uri($"{(https ? "https" : "http")}://{account}.{service}.{suffix ?? "core.windows.net"}");

        public const string DevAccountName = "devstoreaccount1";
        public static CloudStorageAccount DevelopmentStorageAccount => new CloudStorageAccount(new StorageCredentials(DevAccountName, Convert.ToBase64String(new byte[64])),
            new Uri("http://127.0.0.1:10000/" + DevAccountName), new Uri("http://127.0.0.1:10001/" + DevAccountName), new Uri("http://127.0.0.1:10002/" + DevAccountName), null) { isDev = true };

        private bool isDev;
        private string EndpointSuffix;
        public StorageCredentials Credentials { get; }
        public Uri BlobEndpoint { get; }
        public Uri QueueEndpoint { get; }
        public Uri TableEndpoint { get; }
        public Uri FileEndpoint { get; }

        /// <summary>Accepts "UseDevelopmentStorage=true", the key form (AccountName/AccountKey/EndpointSuffix) and explicit *Endpoint= parts with a SharedAccessSignature.</summary>
        public static CloudStorageAccount Parse(string connectionString)
        {
            // A part with no '=' gets an empty value here, where the real parser rejects it with a
            // FormatException. A repeated key throws an ArgumentException from ToDictionary.
            var map = connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0].Trim(), p => p.Length > 1 ? p[1] : "", StringComparer.OrdinalIgnoreCase);
            string v(string k) => map.TryGetValue(k, out var s) ? s : null;
            if (v("UseDevelopmentStorage") == "true") return DevelopmentStorageAccount;
            if (!map.ContainsKey("AccountName") && !map.Keys.Any(k => k.EndsWith("Endpoint"))) throw new FormatException("Settings must be of the form \"name=value\".");
            var creds = v("SharedAccessSignature") != null ? new StorageCredentials(v("SharedAccessSignature")) : new StorageCredentials(v("AccountName"), v("AccountKey"));
            Uri ep(string service) => v(service + "Endpoint") != null ? new Uri(v(service + "Endpoint")) : v("AccountName") != null ? Endpoint(v("DefaultEndpointsProtocol") != "http", v("AccountName"), service.ToLowerInvariant(), v("EndpointSuffix")) : null;
            return new CloudStorageAccount(creds, ep("Blob"), ep("Queue"), ep("Table"), ep("File")) { EndpointSuffix = v("EndpointSuffix") };
        }

        /// <summary>
        /// Whatever the policy holds, the token ends in a fixed sig and always grants rwdl on
        /// sr=account. The real method signs the policy with the account key and writes its
        /// permissions, services and resource types into the token.
        /// </summary>
        public string GetSharedAccessSignature(SharedAccessAccountPolicy policy) => StubStore.Sas("account", policy.SharedAccessExpiryTime, "rwdl");

        public string ToString(bool exportSecrets)
        {
            if (isDev) return "UseDevelopmentStorage=true";
            if (Credentials.IsSAS)
                return $"BlobEndpoint={BlobEndpoint};QueueEndpoint={QueueEndpoint};TableEndpoint={TableEndpoint};SharedAccessSignature={(exportSecrets ? Credentials.SASToken : "[key hidden]")}";
            return $"DefaultEndpointsProtocol={BlobEndpoint?.Scheme ?? "https"};AccountName={Credentials.AccountName};AccountKey={(exportSecrets ? Credentials.Key : "[key hidden]")}"
                + (EndpointSuffix != null ? ";EndpointSuffix=" + EndpointSuffix : $";BlobEndpoint={BlobEndpoint};QueueEndpoint={QueueEndpoint};TableEndpoint={TableEndpoint}");
        }

        public override string ToString() => ToString(false);
        public CloudBlobClient CreateCloudBlobClient() => new CloudBlobClient(BlobEndpoint, Credentials);
        public CloudQueueClient CreateCloudQueueClient() => new CloudQueueClient(QueueEndpoint, Credentials);
        public CloudTableClient CreateCloudTableClient() => new CloudTableClient(TableEndpoint, Credentials);
    }

    /// <summary>
    /// Where the stand-in keeps its data: the folder STORAGE_STUB_ROOT (default: $TMP/storage-stub), then one folder per
    /// account (the first host label, or the first path part for 127.0.0.1/localhost endpoints), holding one folder per
    /// blob container, "$queues/&lt;queue&gt;/" and "$tables/&lt;table&gt;.json". A file:// container URI is the folder itself.
    /// </summary>
    internal static class StubStore
    {
        public static readonly object Lock = new object();
        public static string Root => Environment.GetEnvironmentVariable("STORAGE_STUB_ROOT") ?? Path.Combine(Path.GetTempPath(), "storage-stub");

        public static bool PathStyle(Uri u) => u.IsLoopback || IPAddress.TryParse(u.Host, out _);

        /// <summary>The account folder and the path parts after the account.</summary>
        public static string[] Split(Uri u, out string accountDir)
        {
            var segs = Uri.UnescapeDataString(u.AbsolutePath).Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var account = PathStyle(u) ? segs[0] : u.Host.Split('.')[0];
            accountDir = Path.Combine(Root, account);
            return PathStyle(u) ? segs.Skip(1).ToArray() : segs;
        }

        public static Uri Base(Uri u) => new Uri(u.GetLeftPart(UriPartial.Path).TrimEnd('/'));

        public static StorageException Error(HttpStatusCode status, string code, string message = null)
        {
            var res = new RequestResult { HttpStatusCode = (int)status, ErrorCode = code, ServiceRequestID = Guid.NewGuid().ToString(), StartTime = DateTime.UtcNow, EndTime = DateTime.UtcNow,
                ExtendedErrorInformation = new StorageExtendedErrorInformation { ErrorCode = code, ErrorMessage = message ?? code } };
            return new StorageException(res, message ?? $"The remote server returned an error: ({(int)status}) {status}.", null);
        }

        public static string Sas(string resource, DateTimeOffset? expiry, string perms) =>
            $"?sv=2017-04-17&sr={resource}&sp={perms}&se={Uri.EscapeDataString((expiry ?? DateTimeOffset.UtcNow.AddHours(1)).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"))}&sig=stub";

        /// <summary>
        /// Runs the work on the calling thread and returns an already finished task, so the Async
        /// methods built on it are done before they return, unlike the real client, which awaits
        /// network I/O. An exception goes into the task instead of being thrown.
        /// </summary>
        public static Task<T> Run<T>(Func<T> f) { try { return Task.FromResult(f()); } catch (Exception e) { return Task.FromException<T>(e); } }
        public static Task Run(Action f) => Run(() => { f(); return 0; });
    }
}

namespace Microsoft.WindowsAzure.Storage.Auth
{
    public class StorageCredentials
    {
        public StorageCredentials(string accountName, byte[] keyValue) : this(accountName, Convert.ToBase64String(keyValue)) { }
        public StorageCredentials(string accountName, string keyValue) { AccountName = accountName; Key = keyValue; }
        public StorageCredentials(string sasToken) { SASToken = sasToken.StartsWith("?") ? sasToken : "?" + sasToken; }
        public string AccountName { get; }
        internal string Key { get; }
        public string SASToken { get; }
        public bool IsSAS => SASToken != null;
    }
}

namespace Microsoft.WindowsAzure.Storage.RetryPolicies
{
    /// <summary>
    /// Empty here, so nothing in this stub decides on or waits for a retry. The real interface has
    /// CreateInstance and ShouldRetry, which the client calls after a failed request.
    /// </summary>
    public interface IRetryPolicy { }
    public class NoRetry : IRetryPolicy { }
    public class LinearRetry : IRetryPolicy
    {
        public LinearRetry(TimeSpan deltaBackoff, int maxAttempts) { DeltaBackoff = deltaBackoff; MaxAttempts = maxAttempts; }
        public TimeSpan DeltaBackoff { get; }
        public int MaxAttempts { get; }
    }
    /// <summary>
    /// Derives from LinearRetry here, unlike the real class, and computes no backoff.
    /// </summary>
    public class ExponentialRetry : LinearRetry
    {
        public ExponentialRetry() : this(TimeSpan.FromSeconds(4), 3) { }
        public ExponentialRetry(TimeSpan deltaBackoff, int maxAttempts) : base(deltaBackoff, maxAttempts) { }
    }
}
