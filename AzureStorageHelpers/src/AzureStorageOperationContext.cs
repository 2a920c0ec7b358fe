/*
 * Carries a caller-supplied callback, exposed inside the library as Retrying; a null action is
 * stored as given.
 */
using System;

namespace AzureStorageHelpers
{
    public class AzureStorageOperationContext
    {
        public AzureStorageOperationContext(Action retrying)
        {
            Retrying = retrying;
        }

        internal Action Retrying { get; }
    }
}
