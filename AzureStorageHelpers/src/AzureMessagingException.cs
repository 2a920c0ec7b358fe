/*
 * Wraps a Service Bus MessagingException, keeping it as the inner exception with an empty message
 * and exposing the error code from its Detail, which callers can compare with constants such as
 * AzureMessagingExceptionErrorCode.MessageLockLostException.
 */
namespace AzureStorageHelpers {
    using Microsoft.ServiceBus.Messaging;

    public class AzureMessagingException : AzureStorageExceptionBase {
        internal AzureMessagingException(MessagingException messagingException)
            : base(string.Empty, messagingException) {
                this.ErrorCode = messagingException.Detail.ErrorCode;
        }

        /// <summary>
        /// Azure error code. For more information, go to https://msdn.microsoft.com/en-us/library/azure/dn790828.aspx#BKMK_Microsoft_ServiceBus_Messaging_MessagingErrorCode_fields.
        /// 60000 = MessageLockLostException
        /// </summary>
        public int ErrorCode { get; private set; }

        public override string ToString() {
            // Puts the error code ahead of the base exception text.
            return string.Format("Messaging exception error code: {0}. {1}", ErrorCode, base.ToString());
        }
    }
}
