using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using static AzureStorageHelpers.AzureStorageHelperLibrary;
using Microsoft.ServiceBus.Messaging;
using Microsoft.WindowsAzure.Storage;
using static AzureStorageHelpers.TableHelper;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Extension methods that classify storage, data-service and bus exceptions, mainly to decide
    /// whether a failure is worth retrying.
    /// </summary>
    public static class ExternalStorageHelperExtensions
    {
        /// <summary>
        /// This method returns the public properties for a given table type.
        /// </summary>
        /// <param name="typeToCheck">are the specified type</param>
        /// <returns>the public properties</returns>
        public static IEnumerable<PropertyInfo> GetPublicProperties(this Type typeToCheck)
        {
            return PublicPropertyCache.Fetch(typeToCheck);
        }

        /// <summary>
        /// This function obtains the Http status code from the first OperationResponse in a DataServiceRequestException
        /// </summary>
        /// <param name="ex">This is the Exception we get the http response information from.</param>
        /// <returns>the policy status for retry.</returns>
        public static HttpStatusCode GetStatusCode(this DataServiceRequestException ex)
        {
            // For a batch, only the first operation's status is used. An empty response list falls
            // back to the status code of the batch as a whole.
            OperationResponse response = ex.Response.FirstOrDefault();
            if (response == null)
            {
                return (HttpStatusCode)ex.Response.BatchStatusCode;
            }

            return (HttpStatusCode)response.StatusCode;
        }

        /// <summary>
        /// This function obtains the Http status code from the OperationResponse in a DataServiceQueryException
        /// </summary>
        /// <param name="ex">This is the Exception we get the http response information from.</param>
        /// <returns>the policy status for retry.</returns>
        public static HttpStatusCode GetStatusCode(this DataServiceQueryException ex)
        {
            OperationResponse response = ex.Response;
            if (response == null)
            {
                // With no response, this returns HttpStatusCode.Unused (306) so the caller gets a
                // value instead of a null reference.
                return HttpStatusCode.Unused;
            }
            
            return (HttpStatusCode)response.StatusCode;
        }

        /// <summary>
        /// This method indicates whether or not a given exception is related to
        /// Azure Storage or Service Bus being busy.
        /// </summary>
        /// <param name="ex">are the exception to set.</param>
        /// <returns>the exception related to Azure Storage or Service Bus being busy</returns>
        public static bool IsAzureStorageServiceBusy(this Exception ex)
        {
            // Caller code may be checking for any exception, look for internal storage exception which wrap storage exceptions
            // and ignore the ones that wrap storage helper exceptions.
            StorageException sEx = FindFirstExceptionOfType<StorageException>(ex);
            if (sEx != null)
            {
                // For StorageException, only the codes in transientErrors (408, 503, 504) count as
                // busy. Note that 500 is not included here, although the WebException check below
                // does include it.
                if (transientErrors.Contains((int)sEx.GetStatusCode()))
                {
                    return true;
                }
            }

            // Look for internal storage transient exceptions
            WebException wex = FindFirstExceptionOfType<WebException>(ex);
            // The checks run in order: storage status, then network status, then HTTP status, then
            // the messaging flag. The first match returns true.
            if (wex != null)
            {
                // Timeout
                if (wex.Status == WebExceptionStatus.ConnectionClosed ||
                    wex.Status == WebExceptionStatus.ConnectFailure ||
                    wex.Status == WebExceptionStatus.Timeout ||
                    wex.Status == WebExceptionStatus.RequestCanceled ||
                    wex.Status == WebExceptionStatus.KeepAliveFailure ||
                    wex.Status == WebExceptionStatus.PipelineFailure ||
                    wex.Status == WebExceptionStatus.ReceiveFailure ||
                    wex.Status == WebExceptionStatus.SendFailure)
                {
                    return true;
                }

                // Storage service returned transient status code
                if (wex.Response != null)
                {
                    // The cast assumes any response on a WebException is an HttpWebResponse. A
                    // response of another type would throw InvalidCastException.
                    HttpStatusCode statusCode = ((HttpWebResponse)wex.Response).StatusCode;
                    if (statusCode == HttpStatusCode.RequestTimeout ||
                        statusCode == HttpStatusCode.InternalServerError ||
                        statusCode == HttpStatusCode.ServiceUnavailable ||
                        statusCode == HttpStatusCode.GatewayTimeout)
                    {
                        return true;
                    }
                }
            }

            // Service Bus exceptions may be nested inside other exceptions, so the chain is
            // searched rather than only the top-level exception.
            MessagingException mEx = FindFirstExceptionOfType<MessagingException>(ex);
            if (mEx != null)
            {
                if (mEx.IsTransient)
                {
                   return true;
                }
            }

            // Returns false for a null exception, and for any chain without a recognised transient
            // marker.
            return false;
        }

        /// <summary>
        /// Returns whether or not the given exception is an Azure storage exception.
        /// </summary>
        /// <param name="ex">is the exception to check.</param>
        /// <returns>Returns whether or not the given exception is an Azure storage exception.</returns>
        public static bool IsAzureStorageException(this Exception ex)
        {
            // Only the exception itself is checked. A storage exception wrapped inside another
            // exception does not count.
            return (ex is StorageException || ex is AzureStorageException);
        }

        /// <summary>
        /// Returns the first exception of type T found by following InnerException from e outward.
        /// Returns null if e is null or nothing matches. Only the InnerException chain is followed;
        /// the inner exceptions of an AggregateException are not searched beyond its first.
        /// </summary>
        internal static T FindFirstExceptionOfType<T>(this Exception e)
            where T : Exception
        {
            if (e == null)
            {
                return null;
            }

            // Walk the inner exception chain using a stack
            Stack<Exception> stack = new Stack<Exception>();
            stack.Push(e);
            // Each exception pushes at most one inner exception, so the stack never holds more
            // than one item and the walk is linear.
            while (stack.Count != 0)
            {
                Exception curEx = stack.Pop();
                if (curEx is T)
                {
                    return (T)curEx;
                }

                if (curEx.InnerException != null)
                {
                    stack.Push(curEx.InnerException);
                }
            }

            return null;
        }

        #region Private members
        /// <summary>
        /// HTTP status codes on a StorageException that mark the service as briefly busy.
        /// </summary>
        private static List<int> transientErrors = new List<int>
        {
            408, // Request timeout - Transient error.
            503, // Service unavailable - Transient error. Ref: https://msdn.microsoft.com/en-us/library/azure/dn781426.aspx
            504, // Gateway timeout - Transient error. Ref: https://msdn.microsoft.com/en-us/library/azure/dn781426.aspx
        };
        #endregion
    }
}
