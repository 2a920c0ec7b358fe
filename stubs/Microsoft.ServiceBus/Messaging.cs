// Stand-in for Microsoft.ServiceBus.Messaging: the messaging client's errors.
using System;

namespace Microsoft.ServiceBus.Messaging
{
    public class MessagingExceptionDetail
    {
        public MessagingExceptionDetail(int errorCode, string message) { ErrorCode = errorCode; Message = message; }
        public int ErrorCode { get; }
        public string Message { get; }
    }

    public class MessagingException : Exception
    {
        public MessagingException(string message, bool isTransient = false, Exception innerException = null, int errorCode = 0) : base(message, innerException)
        {
            IsTransient = isTransient;
            Detail = new MessagingExceptionDetail(errorCode, message);
        }

        public bool IsTransient { get; protected set; }
        public MessagingExceptionDetail Detail { get; }
    }
}
