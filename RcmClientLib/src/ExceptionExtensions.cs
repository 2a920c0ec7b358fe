using ClientLibHelpers;
using System;
using System.Net;
using System.ServiceModel;

namespace RcmClientLib
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// True when the exception or one of its inner exceptions is a client error worth trying
        /// again: an error the service marked retryable, a timeout, or a failure to reach the
        /// service or to read its answer. The first ClientLibException found decides.
        /// </summary>
        public static bool IsRetryableClientException(this Exception exception)
        {
            for (var inner = exception; inner != null; inner = inner.InnerException)
            {
                if (inner is ClientLibException)
                {
                    return ((ClientLibException)inner).IsRetryableError;
                }

                if (inner is TimeoutException
                    || inner is WebException
                    || (inner is CommunicationException && !(inner is FaultException)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
