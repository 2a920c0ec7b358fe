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

    public class MessagingEntityNotFoundException : MessagingException { public MessagingEntityNotFoundException(string message) : base(message, errorCode: 40400) { } }
    public class MessagingEntityAlreadyExistsException : MessagingException { public MessagingEntityAlreadyExistsException(string message) : base(message, errorCode: 40900) { } }
    public class MessageNotFoundException : MessagingException { public MessageNotFoundException(string message) : base(message, errorCode: 40400) { } }
    public class MessageLockLostException : MessagingException { public MessageLockLostException(string message) : base(message, errorCode: 60000) { } }
    public class SessionLockLostException : MessagingException { public SessionLockLostException(string message) : base(message, errorCode: 60000) { } }
    public class PublisherRevokedException : MessagingException { public PublisherRevokedException(string message) : base(message, errorCode: 40103) { } }
}
