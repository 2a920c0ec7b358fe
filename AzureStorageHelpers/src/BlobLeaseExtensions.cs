/*
 * Wraps Azure block blob lease calls (acquire, renew, release, break) and metadata writes so that
 * storage failures surface as AzureStorageException. Renew, release, break and the non-throwing
 * acquire go through RetryWebException, which retries gateway timeout, request timeout and service
 * unavailable responses once after three seconds, and can swallow chosen status codes by returning
 * the default result. BlobLeaseHelper builds on these. Its constructor makes sure the container
 * and an empty blob exist, then loops until it holds a 60-second lease. It then starts a thread
 * that renews the lease every 40 seconds until Dispose aborts the thread and releases the lease.
 */
using System;
using System.Collections.Generic;
using System.Net;
using static AzureStorageHelpers.AzureStorageHelperLibrary;
using LoggerInterface;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace AzureStorageHelpers
{
    public static class BlobLeaseExtensions
    {
        /// <summary>
        /// One retry means at most two attempts in RetryWebException: the first transient failure
        /// sleeps, the loop condition drops the count from 1 to 0, and a second transient failure
        /// is then thrown.
        /// </summary>
        private const int DefaultRetries = 1;
        /// <summary>
        /// Logged as whole seconds, since 3000/1000 is 3 by integer division.
        /// </summary>
        private const int DefaultRetryInterval = 3000; // Milliseconds.

        /// <summary>
        /// TryAcquireLease treats these two codes as "not acquired now" and returns null instead of
        /// throwing; Conflict is what the service returns when the blob is already leased.
        /// </summary>
        internal static List<HttpStatusCode> ExpectedAcquireLeaseErrors { get; } = new List<HttpStatusCode> {HttpStatusCode.Conflict, HttpStatusCode.PreconditionFailed};

        /// <summary>
        /// Acquires the lease on the blob. The returned LeaseId should be used in 
        /// the context of the given blob until leaseBroken or leaseReleased.
        /// </summary>
        /// <param name="blob"></param>
        /// <returns></returns>
        public static string AcquireInfiniteLease(this AzureCloudBlob blob)
        {
            try
            {
                // Calls the SDK directly without RetryWebException, so a timeout is not retried;
                // any StorageException is rethrown as AzureStorageException.
                return AcquireLease(blob.Blob, leaseTime: null /* Infinite. */);
            }
            catch (StorageException se)
            {
                throw new AzureStorageException(se);
            }
        }

        /// <summary>
        /// Acquires the lease on the blob. The returned LeaseId should be used in 
        /// the context of the given blob until leaseBroken or leaseReleased.
        /// </summary>
        /// <param name="blob"></param>
        /// <returns></returns>
        public static string AcquireLease(this AzureCloudBlob blob)
        {
            try
            {
                // Finite 60-second lease; the holder must renew it before it lapses, as
                // BlobLeaseHelper does every 40 seconds.
                return AcquireLease(blob.Blob, TimeSpan.FromSeconds(60));
            }
            catch (StorageException se)
            {
                throw new AzureStorageException(se);
            }
        }

        /// <summary>
        /// Renews the blob lease. Blob has to exist, otherwise StorageException will be raised.
        /// </summary>
        /// <param name="blob"></param>
        /// <param name="leaseId"></param>
        public static void RenewLease(this AzureCloudBlob blob, string leaseId)
        {
            // Retries once on the three transient codes; every other storage error, such as a
            // wrong or lapsed lease id, is thrown as AzureStorageException.
            RetryWebException(() => UpdateLease(blob.Blob, leaseId, LeaseAction.Renew));
        }

        /// <summary>
        /// Releases the blob lease.
        /// </summary>
        /// <param name="blob"></param>
        /// <param name="leaseId"></param>
        public static void ReleaseLease(this AzureCloudBlob blob, string leaseId)
        {
            RetryWebException(() => UpdateLease(blob.Blob, leaseId, LeaseAction.Release));
        }
        /// <summary>
        /// Breaks the blob lease. Use this API with caution! Breaking the lease does not recapture the existing LeaseId nor does the 
        /// resource stay locked for the rest of the lease period (clients can still overwrite the resource).
        /// </summary>
        /// <param name="blob"></param>
        /// <returns></returns>
        public static TimeSpan BreakLease(this AzureCloudBlob blob)
        {
            string remaingingTime = null;
            // leaseId is null, so the break is not tied to a lease id held by this caller;
            // UpdateLease hands back the remaining break time as a seconds string.
            RetryWebException(() => remaingingTime = UpdateLease(blob.Blob, leaseId: null, leaseAction: LeaseAction.Break));

            // The string is parsed back into whole seconds, e.g. "30" becomes a TimeSpan of 30
            // seconds.
            return new TimeSpan(0, 0, int.Parse(remaingingTime));
        }

        public static void SetMetadata(this AzureCloudBlob azBlob, string leaseId)
        {
            CloudBlockBlob blockBlob = azBlob.Blob;
            AccessCondition accessCondition = null;

            try
            {
                // Without a lease id the write carries no access condition; while a lease is held
                // on the blob, the service needs the matching id for the write to succeed.
                if (leaseId != null)
                {
                    accessCondition = new AccessCondition
                    {
                        LeaseId = leaseId,
                    };
                }

                // Sends the metadata currently held on the blob object, with no retry.
                blockBlob.SetMetadata(accessCondition, requestOptions: null, operationContext: StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException se)
            {
                throw new AzureStorageException(se);
            }
        }

        /// <summary>
        /// Tries to acquire the lease without throwing exceptions if it fails.
        /// </summary>
        /// <param name="blob"></param>
        /// <param name="leaseTime"></param>
        /// <returns></returns>
        private static string TryAcquireLease(this AzureCloudBlob blob, TimeSpan? leaseTime)
        {
            // An expected code ends the retry loop with the default result, so a blob leased by
            // someone else yields null rather than an exception; BlobLeaseHelper uses that null to
            // decide to wait and try again.
            return RetryWebException(() => AcquireLease(blob.Blob, leaseTime), ExpectedAcquireLeaseErrors);
        }

        private static string AcquireLease(this CloudBlockBlob blob, TimeSpan? leaseTime)
        {
            // A null proposed lease id lets the service choose the id, which is the string
            // returned.
            return blob.AcquireLease(leaseTime, null /* proposedLeaseId */, accessCondition: null, options: null, operationContext: StorageHelperExtensions.GetOperationContext());
        }

        /// <summary>
        /// Maps one lease action onto the matching SDK call; only Break produces a value, while
        /// Release and Renew return null.
        /// </summary>
        private static string UpdateLease(this CloudBlockBlob blob, string leaseId, LeaseAction leaseAction)
        {
            string returnValue = null;

            switch (leaseAction)
            {
                case LeaseAction.Release:
                    blob.ReleaseLease(new AccessCondition {LeaseId = leaseId}, null, StorageHelperExtensions.GetOperationContext());
                    break;
                case LeaseAction.Renew:
                    blob.RenewLease(new AccessCondition {LeaseId = leaseId}, null, StorageHelperExtensions.GetOperationContext());
                    break;
                case LeaseAction.Break:
                    TimeSpan remaining = blob.BreakLease(null, new AccessCondition {LeaseId = leaseId}, null, StorageHelperExtensions.GetOperationContext());
                    returnValue = remaining.TotalSeconds.ToString();
                    break;
                case LeaseAction.Acquire:
                    throw new NotSupportedException("BUG: Invoke AcquireLease.");
            }

            return returnValue;
        }

        /// <summary>
        /// A null list means no code is expected, which is the case for every RetryWebException
        /// caller except TryAcquireLease.
        /// </summary>
        private static bool IsExpected(this List<HttpStatusCode> expectedErrors, HttpStatusCode code)
        {
            if (expectedErrors == null)
            {
                return false;
            }

            return expectedErrors.Contains(code);
        }

        /// <summary>
        /// Only StorageException is caught; other exceptions pass straight through. With the
        /// defaults: attempt, fail with 503, sleep 3000 ms, count goes 1 to 0, attempt again, and a
        /// second 503 is thrown as AzureStorageException.
        /// </summary>
        private static TResult RetryWebException<TResult>(Func<TResult> func, List<HttpStatusCode> expectedErrorCodes = null, int numRetries = DefaultRetries, int retryInterval = DefaultRetryInterval)
        {
            Trace.DebugAssert(CallInfo.Site(), numRetries >= 0, "Please pass a sane value.");
            Trace.DebugAssert(CallInfo.Site(), retryInterval >= 0, "Please pass a sane value.");

            // Stays at its default when an expected code ends the loop, e.g. null for a lease id
            // string.
            TResult result = default(TResult);

            do
            {
                try
                {
                    result = func();
                    break;
                }
                catch (StorageException se)
                {
                    HttpStatusCode statusCode = se.GetStatusCode();

                    if (expectedErrorCodes.IsExpected(statusCode))
                    {
                        // Ignore expected errors.
                        break;
                    }
                    else if (statusCode == HttpStatusCode.GatewayTimeout ||
                             statusCode == HttpStatusCode.RequestTimeout ||
                             statusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        // Once the count reaches zero the failure is thrown; passing numRetries 0
                        // gives a single attempt.
                        if (numRetries > 0)
                        {
                            Trace.LogInfo(CallInfo.Site(),
                                          "Hit StorageException. Retrying operation after waiting for {0} seconds. Message: {1}. ErrorCode: {2}. HttpStatusCode: {3}",
                                          retryInterval/1000, se.Message, se.GetErrorCode(), statusCode);

                            System.Threading.Thread.Sleep(retryInterval);
                        }
                        else
                        {
                            throw new AzureStorageException(se);
                        }
                    }
                    else
                    {
                        throw new AzureStorageException(se);
                    }
                }
            } while (numRetries-- > 0);

            return result;
        }

        /// <summary>
        /// Adapts an action to the generic retry by returning a dummy 0 that is discarded.
        /// </summary>
        private static void RetryWebException(Action action, List<HttpStatusCode> expectedErrorCodes = null, int numRetries = DefaultRetries, int retryInterval = DefaultRetryInterval)
        {
            RetryWebException<int>(
                func:
                    () =>
                        {
                            action();
                            return 0;
                        },
                expectedErrorCodes: expectedErrorCodes,
                numRetries: numRetries,
                retryInterval: retryInterval);
        }

        /// <summary>
        /// Holds one lease on one blob for the lifetime of the object; disposing it is what stops
        /// renewal and releases the lease.
        /// </summary>
        public class BlobLeaseHelper : IDisposable
        {
            /// <summary>
            /// With a 60-second lease this leaves a 20-second margin for the renewal call,
            /// including its own retry after 3 seconds.
            /// </summary>
            private const int LeaseRenewalInterval = 40;  // renews the lease if this many seconds have passed
            
            /// <summary>
            /// Wait between failed acquisition attempts; with a timeout set, the last sleep can
            /// overshoot the timeout by up to this much.
            /// </summary>
            private const int LeaseRetryIntervalInMs = 10000;  // sleeps for this long before trying to re-acquire the lease
            private const int ShortLeaseRetryIntervalInMs = 4500;   // shorter retry interval, used when acquiring a single blob lease

            AzureCloudBlob blob;
            /// <summary>
            /// Null until a lease is acquired; Dispose uses it as the sign that there is a lease to
            /// release.
            /// </summary>
            System.Threading.Thread renewalThread;
            bool disposed = false;

            /// <summary>
            /// A timeoutInSeconds of -1 waits indefinitely; the constructor blocks until the lease
            /// is held or a TimeoutException is thrown.
            /// </summary>
            public BlobLeaseHelper(AzureCloudBlob blob, bool shortLeaseRetryInterval, int timeoutInSeconds = -1)
            {
                InitializeBlobLeaseHelper(blob, timeoutInSeconds,
                    shortLeaseRetryInterval ? ShortLeaseRetryIntervalInMs : LeaseRetryIntervalInMs);
            }

            public BlobLeaseHelper(AzureCloudBlob blob, int timeoutInSeconds = -1)
            {
                InitializeBlobLeaseHelper(blob ,timeoutInSeconds, LeaseRetryIntervalInMs);
            }

            /// <summary>
            /// The finalizer path only marks the object disposed; it neither stops the renewal
            /// thread nor releases the lease.
            /// </summary>
            ~BlobLeaseHelper()
            {
                Dispose(false);
            }

            /// <summary>
            /// Non-null once a constructor returns, because construction only completes after a
            /// lease is acquired.
            /// </summary>
            public string LeaseId { get; private set; }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            void InitializeBlobLeaseHelper(AzureCloudBlob blob, int timeoutInSeconds, int leaseRetryIntervalInMs)
            {
                this.blob = blob;
                // The blob cannot be created or leased without its container, so this runs once
                // before the loop.
                blob.Blob.Container.CreateIfNotExists(operationContext: StorageHelperExtensions.GetOperationContext());

                System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
                // The stopwatch runs only when a timeout is set; with -1 the elapsed check below
                // is skipped.
                if (timeoutInSeconds != -1)
                {
                    timer.Start();
                }

                while (true)
                {
                    // create the blob if it doesn't exist.
                    try
                    {
                        // A lease can only be taken on an existing blob, so each attempt first
                        // checks that it exists.
                        blob.Blob.FetchAttributes(null, null, StorageHelperExtensions.GetOperationContext());
                    }
                    catch (StorageException se)
                    {
                        if (se.GetStatusCode() == HttpStatusCode.NotFound)
                        {
                            try
                            {
                                // If-None-Match "*" makes the upload succeed only while the blob
                                // is still absent, so this empty blob never overwrites one another
                                // process created meanwhile; that race's error is ignored below.
                                blob.Blob.UploadFromStream(new System.IO.MemoryStream(new byte[0]), AccessCondition.GenerateIfNoneMatchCondition("*"), null, StorageHelperExtensions.GetOperationContext());
                            }
                            catch (StorageException e)
                            {
                                // ignore if the blob mean while got created.
                                if (e.GetErrorCode() != StorageServiceErrorCode.BlobAlreadyExists && e.GetStatusCode() != HttpStatusCode.PreconditionFailed)
                                    throw;
                            }
                        }
                        else throw;
                    }

                    // Returns null when the blob is already leased instead of throwing; transient
                    // errors are retried once and any other error leaves the constructor as an
                    // exception.
                    LeaseId = blob.TryAcquireLease(TimeSpan.FromSeconds(60));


                    if (LeaseId != null)
                    {
                        // The thread is not marked as background, so it keeps running until
                        // Dispose aborts it or a renewal fails.
                        renewalThread = new System.Threading.Thread(() =>
                        {
                            while (true)
                            {
                                // The idea is to renew the lease periodically before it expires.
                                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(LeaseRenewalInterval));
                                Trace.LogWarning(CallInfo.Site(), "Blob lease not released, before renew lease");
                                try
                                {
                                    // Renews with the same lease id each time; a renewal keeps the
                                    // id and restarts the 60-second period.
                                    blob.RenewLease(LeaseId);
                                }
                                catch (AzureStorageException e)
                                {
                                    // After renewal stops, the lease lapses within 60 seconds of
                                    // the last successful renewal, while LeaseId still holds the
                                    // old id.
                                    Trace.LogError(CallInfo.Site(), "Failed to renew blob lease, renewal stopped. Message: {0}", e.Message);
                                    return;
                                }
                                Trace.LogWarning(CallInfo.Site(), "Blob lease not released, after renew lease");
                            }
                        });

                        renewalThread.Start();
                        return;
                    }

                    if (timeoutInSeconds != -1)
                    {
                        // Checked only after a failed attempt, so at least one attempt is always
                        // made. Example: timeout 15 with the 10000 ms interval tries at about 0,
                        // 10 and 20 seconds and throws after the third, since 20 > 15.
                        if (timer.Elapsed.TotalSeconds > timeoutInSeconds)
                        {
                            Trace.LogError(CallInfo.Site(), "Failed to acquire blob lease, timeout of {0} seconds exceeded", timeoutInSeconds);
                            throw new TimeoutException();
                        }
                    }

                    Trace.LogWarning(CallInfo.Site(), "Failed to acquire blob lease, will retry after milliseconds: {0}.", leaseRetryIntervalInMs);
                    System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(leaseRetryIntervalInMs));
                } 
            }

            void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    // Only an explicit Dispose touches the blob.
                    if (disposing)
                    {
                        // Here we release the lease - if you would like to maintain the lease without
                        // interruption, caller should worry about where this class gets disposed.

                        if(renewalThread != null)
                        {
                            // Aborting first keeps the thread from renewing the lease after it has
                            // been released.
                            renewalThread.Abort();
                            // If the release throws, disposed stays false and renewalThread stays
                            // set, so a later Dispose aborts and tries the release again.
                            blob.ReleaseLease(LeaseId);
                            renewalThread = null;
                        }
                    }

                    // Makes repeated Dispose calls no-ops.
                    disposed = true;
                }
            }
        }
    }
}
