/*
 * Marks a transient storage failure by wrapping the original exception as its inner exception,
 * with an empty message and a fixed "ErrorCode" entry in Data.
 */
using System;

namespace AzureStorageHelpers
{
    [Serializable]
    public class AzureStorageTransientErrorException : AzureStorageExceptionBase
    {
        public AzureStorageTransientErrorException(Exception innerExc) : base(string.Empty, innerExc)
        {
            Data.Add("ErrorCode", "AzureStorageTransientErrorException");
        }
    }
}
