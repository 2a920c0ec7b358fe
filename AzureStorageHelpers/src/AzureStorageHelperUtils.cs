/*
 * Extension helpers: one decides whether an exception stands only for cancellation, and the other
 * runs an async body over a sequence one item at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AzureStorageHelpers
{
    public static class AzureStorageHelperUtils
    {
        internal static bool IsTaskCancelledException(this Exception e)
        {
            // This method is required to the Exception type returned by the new vs2012 async and await
            // feature
            var aggregateException = e as AggregateException;
            // An aggregate counts as cancelled only if every inner exception does, checked
            // recursively, so a single other inner exception gives false; an aggregate with no
            // inner exceptions gives true.
            if (aggregateException != null)
            {
                foreach (Exception innerException in aggregateException.InnerExceptions)
                {
                    if (!IsTaskCancelledException(innerException))
                    {
                        return false;
                    }
                }

                return true;
            }

            if ((e is TaskCanceledException) || (e is OperationCanceledException))
            {
                return true;
            }

            return false;
        }

        internal static async Task ForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> body)
        {
            // Each body is awaited before the next item starts, so calls never overlap, and the
            // first exception ends the loop and reaches the caller.
            foreach (T item in source)
            {
                await body(item);
            }
        }
    }
}
