/*
 * Exception types for the library: an abstract base that forwards the standard message and
 * inner-exception constructors to Exception, and a derived exception that can also carry the
 * TableServiceEntity involved in the failure together with the underlying cause.
 */
using System;

namespace AzureStorageHelpers
{
    public abstract class AzureStorageExceptionBase : Exception
    {
        public AzureStorageExceptionBase()
        {

        }

        public AzureStorageExceptionBase(string message) : base(message)
        {
        }

        public AzureStorageExceptionBase(string message, Exception innerException) : base(message: message, innerException: innerException)
        {
        }
    }

    public class AzureStorageLargeStringException : AzureStorageExceptionBase
    {
        public AzureStorageLargeStringException()
        {
        }

        public AzureStorageLargeStringException(string message) : base(message)
        {
        }

        public AzureStorageLargeStringException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Keeps the entity next to the wrapped inner exception so a handler can tell which entity
        /// was involved.
        /// </summary>
        public AzureStorageLargeStringException(TableServiceEntity entity, Exception innerException) : base(message: string.Empty, innerException: innerException)
        {
            Entity = entity;
        }

        /// <summary>
        /// Set only by the entity constructor, so the other constructors leave it null.
        /// </summary>
        public TableServiceEntity Entity { get; private set; }
    }
}
