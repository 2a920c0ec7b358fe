using System;

namespace ClientLibHelpers
{
    /// <summary>
    /// How often a failed call is tried again (retryable errors only) and how long to wait first.
    /// </summary>
    public class RetryPolicy
    {
        public RetryPolicy(int retryCount, TimeSpan retryInterval)
        {
            this.RetryCount = retryCount;
            this.RetryInterval = retryInterval;
        }

        public int RetryCount { get; }

        public TimeSpan RetryInterval { get; }
    }
}
