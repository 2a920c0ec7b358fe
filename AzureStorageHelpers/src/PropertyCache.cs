/*
 * Caches one value per key, computing it with the supplied function on the first Fetch for that
 * key.
 */
using System;
using System.Collections.Concurrent;

namespace AzureStorageHelpers
{
    internal class PropertyCache<TKey, TValue>
    {
        private ConcurrentDictionary<TKey, TValue> cache;
        private Func<TKey, TValue> adderFunc;

        public PropertyCache(Func<TKey, TValue> adderFunc)
        {
            this.cache = new ConcurrentDictionary<TKey, TValue>();
            this.adderFunc = adderFunc;
        }

        public TValue Fetch(TKey typeToFetch)
        {
            // Concurrent first calls may run adderFunc more than once for a key, but only one
            // result is stored.
            return this.cache.GetOrAdd(typeToFetch, this.adderFunc);
        }
    }
}
