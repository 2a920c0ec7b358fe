/*
 * Holds shared Service Bus values: a connection-string fragment, message text fragments, three
 * policy names and one Polly retry policy. The policy retries only
 * AzureStorageTransientErrorException, three times, waiting 10 to 14 seconds between tries and
 * logging a warning before each retry.
 */
using static AzureStorageHelpers.AzureStorageHelperLibrary;
using LoggerInterface;
using Polly;
using System;

namespace AzureStorageHelpers
{
    using System;
    using Polly;

    public static class ServiceBusConstants
    {
        /// <summary>
        /// Starts with a semicolon so it can be appended after the last key=value pair of a
        /// connection string.
        /// </summary>
        public const string AmqpConnectionSuffix = ";TransportType=Amqp";

        public static readonly string AmqpConnectionClosingMessageSuffix = "is closing. Operation 'attach' cannot be performed.";

        public static readonly string ConnectionClosingException = "Can't create session when the connection is closing.";

        public static readonly string AlreadyCancelledException = "is already being cancelled.";

        /// <summary>
        /// Any other exception is rethrown on the first failure; a transient error allows up to
        /// four attempts in total.
        /// </summary>
        public static readonly Policy DefaultServiceBusRetryPolicy = Policy.Handle<Exception>(e => e is AzureStorageTransientErrorException)
            .WaitAndRetry(
                retryCount: 3,
                sleepDurationProvider: (int retryAttempt) => {
                    var jitterer = new Random();

                    // Next(0, 5) returns 0 to 4, so each wait is 10 to 14 whole seconds.
                    return TimeSpan.FromSeconds(10) + TimeSpan.FromSeconds(jitterer.Next(0, 5));
                },
                onRetry: (exception, timeSpan, retryCount, context) =>
                {
                    // OperationKey comes from the Polly Context that the caller passes when
                    // executing through this policy.
                    Trace.LogWarning(
                        CallInfo.Site(),
                        $"Hit transient exception while performing operation: {context.OperationKey}. Retrying after " +
                        $"{timeSpan}. RetryCount: {retryCount}.");
                });

        public static class PolicyNames
        {
            public const string SendPolicy = "SendPolicy";

            public const string ListenPolicy = "ListenPolicy";

            public const string ManagePolicy = "ManagePolicy";
        }
    }
}
