using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Documents.Imposed
{
    /// <summary>
    /// A dictionary whose values can be found by either of two keys, such as a view by name or
    /// by id.
    /// </summary>
    [Serializable]
    public class MultiIndexDictionary<TKey1, TKey2, TValue>
    {
        private readonly Dictionary<TKey1, TValue> byFirstKey;
        private readonly Dictionary<TKey2, TValue> bySecondKey;
        private readonly Dictionary<TKey2, TKey1> firstKeyBySecondKey;

        public MultiIndexDictionary()
            : this(0)
        {
        }

        public MultiIndexDictionary(int capacity)
        {
            byFirstKey = new Dictionary<TKey1, TValue>(capacity);
            bySecondKey = new Dictionary<TKey2, TValue>(capacity);
            firstKeyBySecondKey = new Dictionary<TKey2, TKey1>(capacity);
        }

        public int Count => bySecondKey.Count;

        public IEnumerable<TValue> Values => bySecondKey.Values;

        /// <summary>
        /// Throws when either key is already present.
        /// </summary>
        public void Add(TKey1 key1, TKey2 key2, TValue value)
        {
            if (byFirstKey.ContainsKey(key1) || bySecondKey.ContainsKey(key2))
            {
                throw new ArgumentException("An item with the same key has already been added.");
            }
            byFirstKey.Add(key1, value);
            bySecondKey.Add(key2, value);
            firstKeyBySecondKey.Add(key2, key1);
        }

        public bool ContainsKey(TKey1 key1)
        {
            return byFirstKey.ContainsKey(key1);
        }

        public bool TryGetValue(TKey1 key1, out TValue value)
        {
            return byFirstKey.TryGetValue(key1, out value);
        }

        public bool TryGetValue(TKey2 key2, out TValue value)
        {
            return bySecondKey.TryGetValue(key2, out value);
        }

        /// <summary>
        /// Removes the value stored under the second key, together with its first key.
        /// </summary>
        public bool Remove(TKey2 key2)
        {
            if (!firstKeyBySecondKey.TryGetValue(key2, out TKey1 key1))
            {
                return false;
            }
            firstKeyBySecondKey.Remove(key2);
            bySecondKey.Remove(key2);
            byFirstKey.Remove(key1);
            return true;
        }
    }
}
