using Newtonsoft.Json;
using RcmClientLib;
using RcmContract;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace ClientLibHelpers
{
    /// <summary>
    /// Runs one call on a channel with the call's headers, turns an error answer of the service
    /// (an RcmError as the JSON body of a non-success status) into RcmException, and tries a
    /// call that failed with a retryable error again as the retry policy says.
    /// </summary>
    public static class RcmClientHelper
    {
        public static void InvokeService(
            IContextChannel channel,
            ClientOperationContext operationContext,
            Action serviceCall,
            RetryPolicy retryPolicy)
        {
            InvokeService(channel, operationContext, () => { serviceCall(); return true; }, retryPolicy);
        }

        public static T InvokeService<T>(
            IContextChannel channel,
            ClientOperationContext operationContext,
            Func<T> serviceCall,
            RetryPolicy retryPolicy)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (new OperationContextScope(channel))
                    {
                        var request = new HttpRequestMessageProperty();
                        request.Headers["x-ms-activity-id"] = operationContext.ActivityId;
                        request.Headers["x-ms-client-request-id"] = operationContext.ClientRequestId;
                        foreach (var header in operationContext.UserHeaders ?? new Dictionary<string, string>())
                        {
                            request.Headers[header.Key] = header.Value;
                        }

                        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = request;
                        return serviceCall();
                    }
                }
                catch (Exception exception)
                {
                    Exception error = ToRcmException(exception) ?? exception;
                    if (retryPolicy == null || attempt >= retryPolicy.RetryCount || !error.IsRetryableClientException())
                    {
                        if (error == exception)
                        {
                            throw;
                        }

                        throw error;
                    }

                    Thread.Sleep(retryPolicy.RetryInterval);
                }
            }
        }

        /// <summary>
        /// The RcmError that the service answered with, from the HTTP response under the
        /// exception; null when there is no such answer.
        /// </summary>
        private static RcmException ToRcmException(Exception exception)
        {
            for (var inner = exception; inner != null; inner = inner.InnerException)
            {
                var response = (inner as WebException)?.Response as HttpWebResponse;
                if (response == null)
                {
                    continue;
                }

                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return ToRcmException(reader.ReadToEnd(), response.StatusCode, exception);
                }
            }

            return null;
        }

        /// <summary>
        /// The RcmError of an error answer's body as RcmException; null when the body holds none.
        /// </summary>
        internal static RcmException ToRcmException(string body, HttpStatusCode status, Exception innerException = null)
        {
            var rcmError = JsonConvert.DeserializeObject<RcmError>(body);
            return rcmError?.ErrorCode == null ? null : new RcmException(rcmError, status, innerException);
        }
    }
}
