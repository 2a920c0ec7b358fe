using System;
using System.Net;

namespace ClientLibHelpers
{
    /// <summary>
    /// Failure of a service client: a bad client setting (message only) or an error that the
    /// service answered with (code, causes, action, activity and HTTP status).
    /// </summary>
    [Serializable]
    public class ClientLibException : Exception
    {
        public ClientLibException(string message)
            : base(message)
        {
        }

        public ClientLibException(
            string message,
            string errorCode,
            string possibleCauses,
            string recommendedAction,
            string activityId,
            HttpStatusCode httpStatusCode,
            bool isRetryableError,
            Exception innerException = null)
            : base(message, innerException)
        {
            this.ErrorCode = errorCode;
            this.PossibleCauses = possibleCauses;
            this.RecommendedAction = recommendedAction;
            this.ActivityId = activityId;
            this.HttpStatusCode = httpStatusCode;
            this.IsRetryableError = isRetryableError;
        }

        public string ErrorCode { get; }

        public string PossibleCauses { get; }

        public string RecommendedAction { get; }

        public string ActivityId { get; }

        public HttpStatusCode HttpStatusCode { get; }

        public bool IsRetryableError { get; }
    }
}
