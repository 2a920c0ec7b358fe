// Stand-in for Microsoft.ServiceBus.Messaging: the messaging client's errors.
using System;

namespace Microsoft.ServiceBus.Messaging
{
    public class MessagingException : Exception
    {
        public MessagingException(string message, bool isTransient = false, Exception innerException = null) : base(message, innerException) { IsTransient = isTransient; }
        public bool IsTransient { get; protected set; }
    }
}
