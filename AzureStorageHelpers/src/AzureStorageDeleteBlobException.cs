using System;

namespace AzureStorageHelpers
{
    /// <summary>
    ///     The exception that is thrown when an error occurs when processing an azure storage delete blob request.
    /// </summary>
    public class AzureStorageDeleteBlobException : AzureStorageExceptionBase
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="AzureStorageDeleteBlobException"/> class.
        /// </summary>
        public AzureStorageDeleteBlobException()
        {
        }
        /// <summary>
        ///     Initializes a new instance of the <see cref="AzureStorageDeleteBlobException"/> class.
        /// </summary>
        /// <param name="innerException">The inner exception, if any exists.</param>
        public AzureStorageDeleteBlobException(Exception innerException)
            : base(string.Empty, innerException)
        {
        }
        /// <summary>
        ///     Initializes a new instance of the <see cref="AzureStorageDeleteBlobException"/> class with a specified error message and a reference to the inner exception
        ///     that is the cause of this exception.
        /// </summary>
        /// <param name="message">A message that describes the error.</param>
        /// <param name="innerException">The inner exception, if any exists.</param>
        public AzureStorageDeleteBlobException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
