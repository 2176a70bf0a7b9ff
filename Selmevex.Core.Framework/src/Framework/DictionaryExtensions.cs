using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework
{
    /// <summary>
    /// Lookups that give a fallback value instead of throwing for a missing key.
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// The value stored under the key, or the type's default when there is none.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.AtOrFallback(key, () => default(TValue));
        }

        /// <summary>
        /// The value stored under the key; when there is none, the fallback is called for it.
        /// </summary>
        public static TValue AtOrFallback<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> fallback)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : fallback();
        }
    }
}
