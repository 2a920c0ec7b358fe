/*
 * Wraps a storage client StorageException in a library exception and copies values read from it
 * into read-only properties: status code, error code, request id, start and end times, and
 * extended message. The base exception gets the extended message as its text and the original
 * exception as its inner exception. The two longer constructors chain to the first one and then
 * also record the filter and select strings. A leading unsigned number before the first colon of
 * the message becomes FailedOperationIndex, and ToString puts all of these ahead of the base text.
 */
using Microsoft.WindowsAzure.Storage;
using System;
using System.Linq;
using System.Net;

namespace AzureStorageHelpers
{
    public class AzureStorageException : AzureStorageExceptionBase
    {
        internal AzureStorageException(StorageException storageException)
            : base(storageException.GetExtendedErrorMessage(), storageException)
        {
            StatusCode = storageException.GetStatusCode();
            ErrorCode = storageException.GetErrorCode();
            ErrorCodeName = storageException.GetErrorCode().ToString(); 
            ServiceRequestId = storageException.GetServiceRequestId();
            StartTime = storageException.GetStartTime();
            EndTime = storageException.GetEndTime();
            ExtendedErrorMessage = storageException.GetExtendedErrorMessage();

            // The error code is also stored under "ErrorCode" in Data, the same key the library's
            // other exceptions use, so a handler can read it without casting.
            Data.Add("ErrorCode", ErrorCode);

            // For example, a message "2:The specified entity already exists" splits into "2" and
            // the rest, which sets the index to 2; a message with no numeric prefix fails TryParse
            // and leaves the index null.
            string[] errorParts = storageException.Message.Split(new char[] { ':' });
            uint failedOperationIndex;
            if ((errorParts != null) && (errorParts.Count() > 0) && uint.TryParse(errorParts[0], out failedOperationIndex))
            {
                // The first part of the error message contains the 'failure step'. In an entity group transaction
                // (EGT) this indicates which item of the 'list of changes'. 
                FailedOperationIndex = failedOperationIndex;
            }
        }

        internal AzureStorageException(StorageException storageException, string filterString)
            : this(storageException)
        {
            FilterString = filterString;
        }

        internal AzureStorageException(StorageException storageException, string filterString, string selectQuery)
            : this(storageException)
        {
            FilterString = filterString;
            SelectQuery = selectQuery;
        }

        public HttpStatusCode StatusCode { get; private set; }

        [Obsolete("Use ErrorCodeName instead. Property to be removed in upcoming update.")]
        public StorageServiceErrorCode ErrorCode { get; private set; }

        public string ErrorCodeName { get; private set; }

        public string ServiceRequestId { get; private set; }

        public DateTime StartTime { get; private set; }

        public DateTime EndTime { get; private set; }

        public string ExtendedErrorMessage { get; private set; }

        /// <summary>
        /// Null unless the message starts with an unsigned number followed by a colon.
        /// </summary>
        public uint? FailedOperationIndex { get; private set; }

        public string FilterString { get; private set; }

        public string SelectQuery { get; private set; }

        public override string ToString()
        {
            // An unset filter or select query prints as "None". The code shown is the obsolete
            // ErrorCode enum, not ErrorCodeName.
            return String.Format(
                         "Azure status code: {0}. Azure error code: {1}. Request Id: {2}. StartTime: {3}. EndTime: {4}. ExtendedErrorMessage: {5}. FilterString: '{6}'. SelectQuery: '{7}'. :: {8}.",
                         StatusCode,
                         ErrorCode,
                         ServiceRequestId,
                         StartTime,
                         EndTime,
                         ExtendedErrorMessage,
                         FilterString ?? "None",
                         SelectQuery ?? "None",
                         base.ToString());
        }
    }
}
