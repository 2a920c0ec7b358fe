using System;

namespace AzureStorageHelpers
{
    /// <summary>
    ///     The exception that is thrown when a client attempts to perform an operation that conflicts with the current state of a blob.
    /// </summary>
    public class AzureStorageDeleteBlobConflictException : AzureStorageExceptionBase
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="AzureStorageDeleteBlobConflictException"/> class.
        /// </summary>
        public AzureStorageDeleteBlobConflictException()
        {
        }
        /// <summary>
        ///     Initializes a new instance of the <see cref="AzureStorageDeleteBlobConflictException"/> class.
        /// </summary>
        /// <param name="innerException">The inner exception, if any exists.</param>
        public AzureStorageDeleteBlobConflictException(Exception innerException)
            : base(string.Empty, innerException)
        {
        }
        /// <summary>
        ///     Initializes a new instance of the <see cref="AzureStorageDeleteBlobConflictException"/> class with a specified error message and a reference to the inner exception
        ///     that is the cause of this exception.
        /// </summary>
        /// <param name="message">A message that describes the error.</param>
        /// <param name="innerException">The inner exception, if any exists.</param>
        public AzureStorageDeleteBlobConflictException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
