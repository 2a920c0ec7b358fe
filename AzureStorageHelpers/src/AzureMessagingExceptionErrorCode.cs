namespace AzureStorageHelpers {
    /// <summary>
    /// Named error codes for comparing against AzureMessagingException.ErrorCode.
    /// </summary>
    public class AzureMessagingExceptionErrorCode {
        /// <summary>
        /// MessageLockLostException exception error code.
        /// </summary>
        public const int MessageLockLostException = 60000;
    }
}
