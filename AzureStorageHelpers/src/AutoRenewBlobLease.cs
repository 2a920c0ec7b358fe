/*
 * Takes a lease on a blob and keeps it alive with a background thread until it is released.
 * AcquireLeaseAsync makes sure the container and blob exist, creating an empty blob if needed. It
 * then retries a 60-second lease until it gets one, waiting between tries and giving up with
 * TimeoutException once an optional timeout passes. On success a thread renews the lease every 40
 * seconds until ReleaseLeaseAsync aborts that thread and releases the lease. The leaseId field is
 * the shared state: it is non-null from a successful acquire until a successful release.
 */
using AzureStorageHelpers;
using LoggerInterface;
using Microsoft.WindowsAzure.Storage;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AzureStorageHelpers
{
    public class AutoRenewBlobLease
    {
        /// <summary>
        /// Renewal runs well inside the 60-second lease that is requested below, so one slow or
        /// failed renewal still leaves time for the next one.
        /// </summary>
        private const int LeaseRenewalInterval = 40;   // seconds
        /// <summary>
        /// Delay between acquire attempts; the constructor flag picks this value or the 4500 ms
        /// one.
        /// </summary>
        private const int LeaseRetryIntervalInMs = 10000;
        private const int ShortLeaseRetryIntervalInMs = 4500;

        /// <summary>
        /// The blob
        /// </summary>
        private AzureCloudBlob blob;
        private Thread renewalThread;
        /// <summary>
        /// -1 means wait for the lease without limit.
        /// </summary>
        private int timeoutInSeconds;
        private int leaseRetryIntervalInMs;
        /// <summary>
        /// Gates both public methods: acquire refuses while it is set and release does nothing
        /// while it is null.
        /// </summary>
        private string leaseId;

        public AutoRenewBlobLease(AzureCloudBlob blob, bool shortLeaseRetryInterval, int timeoutInSeconds = -1)
        {
            this.blob = blob;
            this.timeoutInSeconds = timeoutInSeconds;
            this.leaseRetryIntervalInMs = shortLeaseRetryInterval ? ShortLeaseRetryIntervalInMs : LeaseRetryIntervalInMs;
        }

        public AutoRenewBlobLease(AzureCloudBlob blob, int timeoutInSeconds = -1)
        {
            this.blob = blob;
            this.timeoutInSeconds = timeoutInSeconds;
            this.leaseRetryIntervalInMs = LeaseRetryIntervalInMs;
        }

        /// <summary>
        /// A second call while the lease is held throws; after ReleaseLeaseAsync clears leaseId the
        /// same instance can acquire again.
        /// </summary>
        public async Task<string> AcquireLeaseAsync()
        {
            if (this.leaseId != null)
            {
                throw new InvalidOperationException("Lease was already acquired. It cannot be re-acquired.");
            }

            return await AcquireLeaseAndStartRenewalThreadAsync();
        }

        public async Task ReleaseLeaseAsync()
        {
            if (this.leaseId != null)
            {
                if (this.renewalThread != null)
                {
                    // The renewal thread is stopped before the release so it does not go on
                    // renewing a lease that is being given up.
                    this.renewalThread.Abort();
                    this.renewalThread = null;
                }

                await this.blob.ReleaseLeaseAsync(this.leaseId);
                // Cleared only after the release call returns, so if the release throws, the
                // instance still treats the lease as held.
                this.leaseId = null;
            }
        }

        private async Task<string> AcquireLeaseAndStartRenewalThreadAsync()
        {
            // Blob needs to exist in order to acquire the lease, so check if the blob exists,
            // if it doesn't then create it before acquiring the blob's lease.
            // Attempting to acquire lease on non existent blob, results in 404 error.

            await this.blob.Blob.Container.CreateIfNotExistsAsync(null, StorageHelperExtensions.GetOperationContext());
            // Started only when a timeout is set; with -1 the elapsed time is never read.
            Stopwatch stopWatch = new Stopwatch();
            if (this.timeoutInSeconds != -1)
            {
                stopWatch.Start();
            }
            while (true)
            {
                try
                {
                    await this.blob.Blob.FetchAttributesAsync(null, null, StorageHelperExtensions.GetOperationContext());
                }
                catch (StorageException ex)
                {
                    if (ex.GetStatusCode() == System.Net.HttpStatusCode.NotFound)
                    {
                        // Blob doesn't exist, attempt to create it
                        try
                        {
                            // The If-None-Match "*" condition makes the upload succeed only when
                            // no blob exists yet, so a blob created at the same moment by another
                            // caller is not overwritten. Losing that race returns
                            // BlobAlreadyExists or 412, which is ignored.
                            await this.blob.Blob.UploadFromStreamAsync(new MemoryStream(new byte[0]), AccessCondition.GenerateIfNoneMatchCondition("*"), null, StorageHelperExtensions.GetOperationContext());
                        }
                        catch (StorageException uploadException)
                        {
                            if (uploadException.GetErrorCode() != StorageServiceErrorCode.BlobAlreadyExists &&
                                uploadException.GetStatusCode() != System.Net.HttpStatusCode.PreconditionFailed)
                            {
                                throw;
                            }
                        }
                    }
                    else
                    {
                        throw;
                    }
                }

                // BlobLeaseExtensionsAsync.TryAcquireLeaseAsync returns null if another thread or process already
                // holds the lease as opposed to CloudBlockBlob.AcquireLeaseAsync which throws an exception.
                this.leaseId = await this.blob.TryAcquireLeaseAsync(TimeSpan.FromSeconds(60));
                if (this.leaseId != null) // Lease was acquired.
                {
                    // The thread sleeps before renewing, so the first renewal comes 40 seconds
                    // after acquisition.
                    this.renewalThread = new Thread(() => 
                    {
                        for (;;)
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(LeaseRenewalInterval));
                            AzureStorageHelperLibrary.Trace.LogWarning(CallInfo.Site(), "Blob lease not released, before renew lease.");
                            try
                            {
                                this.blob.RenewLease(this.leaseId);
                                AzureStorageHelperLibrary.Trace.LogWarning(CallInfo.Site(), "Blob lease not released, after renew lease.");
                            }
                            catch (ThreadAbortException)
                            {
                                // Rethrown so the abort from ReleaseLeaseAsync ends the loop
                                // instead of being logged and swallowed by the general catch
                                // below.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // A failed renewal is logged and tried again on the next pass.
                                AzureStorageHelperLibrary.Trace.LogError(CallInfo.Site(), "Failed to renew blob lease: {0}", ex);
                            }
                        }
                    });

                    this.renewalThread.Start();
                    break;
                }
                else if (this.timeoutInSeconds != -1)
                {
                    // If there is a timeout set, test to see if it has hit the max. timeout.
                    if (stopWatch.Elapsed.TotalSeconds > this.timeoutInSeconds)
                    {
                        // The timeout is checked only after a failed attempt, so the total wait
                        // can exceed it by up to one retry delay. For example, with a 30-second
                        // timeout and a 10000 ms delay, the attempt near 30 s may still pass the
                        // check, and the throw comes after the attempt near 40 s.
                        AzureStorageHelperLibrary.Trace.LogError(CallInfo.Site(), "Failed to acquire blob lease, timeout of {0} seconds exceeded.", this.timeoutInSeconds);
                        throw new TimeoutException();
                    }
                }

                // Sleep before retrying.
                AzureStorageHelperLibrary.Trace.LogWarning(CallInfo.Site(), "Failed to acquire blob lease, will retry after milliseconds: {0}.", this.leaseRetryIntervalInMs);
                await Task.Delay(TimeSpan.FromMilliseconds(this.leaseRetryIntervalInMs));
            }

            // The loop exits only through the break after a successful acquire or through an
            // exception, so the value returned here is never null.
            return this.leaseId;
        }
    }
}
