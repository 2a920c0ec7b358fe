using Microsoft.WindowsAzure.Storage.RetryPolicies;
using System;

namespace AzureStorageHelpers
{
    public class AzureStorageRetryPolicy
    {
        /// <summary>
        /// Private so instances come only from the factory methods, each of which sets PolicyToUse.
        /// </summary>
        private AzureStorageRetryPolicy()
        {
        }

        internal static TimeSpan DefaultClientBackoff
        {
            get
            {
                // This is the client side back-off interval for 'throttle' errors. See StorageClient
                // ServiceProperties for more info.
                return TimeSpan.FromSeconds(30);
            }
        }

        internal static int DefaultClientRetryCount
        {
            get
            {
                // This is the client side retry count for 'throttle' errors. See StorageClient
                // ServiceProperties for more info.
                return 3;
            }
        }

        internal IRetryPolicy PolicyToUse { get; private set; }

        public static AzureStorageRetryPolicy NoRetry()
        {
            return new AzureStorageRetryPolicy()
            {
                PolicyToUse = new NoRetry()
            };
        }

        /// <summary>
        /// LinearRetry takes the interval first and the count second, the reverse of this method's
        /// parameters.
        /// </summary>
        public static AzureStorageRetryPolicy Retry(int retryCount, TimeSpan intervalBetweenRetries)
        {
            return new AzureStorageRetryPolicy()
            {
                PolicyToUse = new LinearRetry(intervalBetweenRetries, retryCount)
            };
        }

        /// <summary>
        /// Uses the 30 second client back-off as the base delay; only the retry count is chosen by
        /// the caller.
        /// </summary>
        public static AzureStorageRetryPolicy RetryExponential(int retryCount)
        {
            return new AzureStorageRetryPolicy()
            {
                PolicyToUse = new ExponentialRetry(AzureStorageRetryPolicy.DefaultClientBackoff, retryCount)
            };
        }
    }
}
