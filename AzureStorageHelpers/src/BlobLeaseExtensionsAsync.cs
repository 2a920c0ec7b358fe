using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using static AzureStorageHelpers.AzureStorageHelperLibrary;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Collections.Generic;
using System;
namespace AzureStorageHelpers
{
    /// <summary>
    /// Extension methods to blob lease operations
    /// </summary>
    /// <remarks>
    /// This class is similar to <see cref="AzureCloudBlob"/> except that the methods are asynchronous.
    /// </remarks>
    public static class BlobLeaseExtensionsAsync
    {
        /// <summary>
        /// One retry by default, so a timed-out lease call is attempted at most twice in total.
        /// </summary>
        private const int DefaultRetries = 1;
        /// <summary>
        /// Wait between attempts, in milliseconds: 3000 ms gives the 3 second pause that appears in
        /// the retry log message.
        /// </summary>
        private const int DefaultRetryInterval = 3000;

        #region Methods Public

        /// <summary>
        /// Acquires an infinite lease.
        /// </summary>
        /// <param name="blob">Reference to the <see cref="AzureCloudBlob"/></param>
        /// <returns>The lease id of the acquired lease.</returns>
        /// <exception cref="AzureStorageException">Encapsulates StorageException</exception>
        public static async Task<string> AcquireInfiniteLeaseAsync(this AzureCloudBlob blob)
        {
            try
            {
                // A null lease time asks the service for a lease that does not expire until it is
                // released or broken.
                return await AcquireLeaseAsync(blob.Blob, null);
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }
        }

        /// <summary>
        /// Acquires a 60 second lease.
        /// </summary>
        /// <param name="blob">Reference to the <see cref="AzureCloudBlob"/></param>
        /// <returns>The lease id of the acquired lease.</returns>
        /// <exception cref="AzureStorageException">Encapsulates StorageException</exception>
        public static async Task<string> AcquireLeaseAsync(this AzureCloudBlob blob)
        {
            try
            {
                return await AcquireLeaseAsync(blob.Blob, TimeSpan.FromSeconds(60));
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }
        }

        /// <summary>
        /// Renews a previously acquired Azure Storage lease.
        /// </summary>
        /// <param name="blob">Reference to the <see cref="AzureCloudBlob" /></param>
        /// <param name="leaseId">The lease id to renew</param>
        /// <exception cref="AzureStorageException">Encapsulates StorageException.</exception>
        public static async Task RenewLeaseAsync(this AzureCloudBlob blob, string leaseId)
        {
            await RetryWebExceptionAsync(
                async () => await UpdateLeaseAsync(blob.Blob, leaseId, LeaseAction.Renew));
        }

        /// <summary>
        /// Releases a previously acquired Cloud Blob lease.
        /// </summary>
        /// <param name="blob">Reference to the <see cref="AzureCloudBlob" /></param>
        /// <param name="leaseId">The lease id to release</param>
        /// <exception cref="AzureStorageException">Encapsulates StorageException.</exception>
        public static async Task ReleaseLeaseAsync(this AzureCloudBlob blob, string leaseId)
        {
            await RetryWebExceptionAsync(
                async () => await UpdateLeaseAsync(blob.Blob, leaseId, LeaseAction.Release));
        }

        /// <summary>
        /// Breaks an existing lease and returns the lease remaining time.
        /// </summary>
        /// <param name="blob">Reference to the <see cref="AzureCloudBlob" /></param>
        /// <returns>The lease remaining time</returns>
        /// <exception cref="AzureStorageException">Encapsulates StorageException.</exception>
        public static async Task<TimeSpan> BreakLeaseAsync(this AzureCloudBlob blob)
        {
            // Stays null if the break call hits an expected error code; none is passed here, so
            // every failure is rethrown instead.
            String remaingingTime = null;
            await RetryWebExceptionAsync(
                async () => remaingingTime = await UpdateLeaseAsync(blob.Blob, null, LeaseAction.Break));

            // The lease time is carried as whole seconds in a string; for example, "15" becomes a
            // TimeSpan of 0:00:15.
            return new TimeSpan(0, 0, Int32.Parse(remaingingTime));
        }

        /// <summary>
        /// Set metadata on the blob during a lease.
        /// </summary>
        /// <param name="azBlob">Reference to the <see cref="AzureCloudBlob" /></param>
        /// <param name="leaseId">The lease id to acquire the lease and set the metadata.</param>
        /// <exception cref="AzureStorageException">Encapsulates StorageException.</exception>
        public static async Task SetMetadataAsync(this AzureCloudBlob azBlob, string leaseId)
        {
            CloudBlockBlob blob = azBlob.Blob;
            AccessCondition condition = null;
            try
            {
                // With a null lease id no access condition is sent, so the metadata write is not
                // tied to any lease.
                if (leaseId != null)
                {
                    condition = new AccessCondition { LeaseId = leaseId };
                }

                await blob.SetMetadataAsync(condition, null, StorageHelperExtensions.GetOperationContext());
            }
            catch (StorageException e)
            {
                throw new AzureStorageException(e);
            }
        }

        #endregion

        #region Methods Internal

        /// <summary>
        /// Expected lease errors are swallowed by the retry helper, so the caller receives null
        /// rather than an exception when the lease cannot be taken.
        /// </summary>
        [DebuggerNonUserCode]
        internal static async Task<string> TryAcquireLeaseAsync(this AzureCloudBlob blob, TimeSpan? leaseTime)
        {
            return await RetryWebExceptionAsync(
                async () => await AcquireLeaseAsync(blob.Blob, leaseTime),
                expectedErrorCodes: BlobLeaseExtensions.ExpectedAcquireLeaseErrors);
        }

        #endregion

        #region Methods Private

        private static async Task<string> AcquireLeaseAsync(this CloudBlockBlob blob, TimeSpan? leaseTime)
        {
            return await blob.AcquireLeaseAsync(leaseTime, null, null, null, operationContext: StorageHelperExtensions.GetOperationContext());
        }

        /// <summary>
        /// Acquire is rejected here because it needs a lease time rather than a lease id and has
        /// its own path.
        /// </summary>
        private static async Task<string> UpdateLeaseAsync(this CloudBlockBlob blob, string leaseId, LeaseAction leaseAction)
        {
            string result = null;

            switch (leaseAction)
            {
                case LeaseAction.Release:
                    await blob.ReleaseLeaseAsync(new AccessCondition { LeaseId = leaseId }, null, operationContext: StorageHelperExtensions.GetOperationContext());
                    break;

                case LeaseAction.Renew:
                    await blob.RenewLeaseAsync(new AccessCondition { LeaseId = leaseId }, null, operationContext: StorageHelperExtensions.GetOperationContext());
                    break;

                case LeaseAction.Break:
                    // Break passes a null break period, so the service decides how long the lease
                    // may keep running.
                    var leaseRemainingTime = await blob.BreakLeaseAsync(null, new AccessCondition { LeaseId = leaseId }, null, operationContext: StorageHelperExtensions.GetOperationContext());
                    // The remaining time is turned into a seconds string, which BreakLeaseAsync
                    // parses back into a TimeSpan.
                    result = leaseRemainingTime.TotalSeconds.ToString();
                    break;

                case LeaseAction.Acquire:
                    throw new NotSupportedException("BUG: Invoke AcquireLease.");
            }

            return result;
        }

        /// <summary>
        /// A null list means no status code counts as expected.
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
        /// Retries only on gateway timeout, request timeout or service unavailable; every other
        /// unexpected status is wrapped and rethrown at once.
        /// </summary>
        private static async Task<TResult> RetryWebExceptionAsync<TResult>(
            Func<Task<TResult>> func,
            List<HttpStatusCode> expectedErrorCodes = null,
            int numRetries = DefaultRetries,
            int retryInterval = DefaultRetryInterval)
        {
            var result = default(TResult);

            // Negative values are only asserted in debug builds; in release builds a negative
            // retry count still runs one attempt.
            AzureStorageHelperLibrary.Trace.DebugAssert(LoggerInterface.CallInfo.Site(), numRetries >= 0, "Please pass a sane value.");
            AzureStorageHelperLibrary.Trace.DebugAssert(LoggerInterface.CallInfo.Site(), retryInterval >= 0, "Please pass a sane value.");

            do
            {
                try
                {
                    // Setting the counter to -1 ends the loop, because the post-decrement test -1
                    // > 0 is false.
                    result = await func();
                    // Return if there is no exception.
                    numRetries = -1;
                }
                catch (StorageException se)
                {
                    var statusCode = se.GetStatusCode();

                    // An expected status returns default(TResult), which is null for the
                    // string-returning lease calls.
                    if (IsExpected(expectedErrorCodes, statusCode))
                    {
                        // Return if we encountered an expected exception.
                        numRetries = -1;
                    }
                    else if (statusCode != HttpStatusCode.GatewayTimeout &&
                             statusCode != HttpStatusCode.RequestTimeout &&
                             statusCode != HttpStatusCode.ServiceUnavailable ||
                             numRetries == 0)
                    {
                        // Rethrow if we encountered an unexpected exception (or ran out of retries).
                        throw new AzureStorageException(se);
                    }
                    else
                    {
                        AzureStorageHelperLibrary.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Hit StorageException. Retrying operation after waiting for {0} seconds. Message: {1}. ErrorCode: {2}. HttpStatusCode: {3}.", retryInterval / 1000, se.Message, se.GetErrorCode(), statusCode);
                        await Task.Delay(retryInterval);
                    }
                }
            } while (numRetries-- > 0);

            return result;
        }

        private static async Task RetryWebExceptionAsync(
            Func<Task> func,
            List<HttpStatusCode> expectedErrorCodes = null,
            int numRetries = DefaultRetries,
            int retryInterval = DefaultRetryInterval)
        {
            await RetryWebExceptionAsync(
                async () =>
                {
                    await func();
                    // The dummy result lets the void overload share the generic retry loop.
                    return 0;
                },
                expectedErrorCodes,
                numRetries,
                retryInterval);
        }
        #endregion
    }
}
