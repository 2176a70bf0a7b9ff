using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A dictionary from a key to a list of values. Enumerates the keys with their lists.
    /// </summary>
    [Serializable]
    public class ListMap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, List<TValue>>>
    {
        private readonly Dictionary<TKey, List<TValue>> lists;

        public ListMap(int capacity)
        {
            lists = new Dictionary<TKey, List<TValue>>(capacity);
        }

        public IEnumerable<TKey> Keys => lists.Keys;

        /// <summary>
        /// Appends the value to the key's list, creating the list when needed.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            if (!lists.TryGetValue(key, out List<TValue> list))
            {
                list = new List<TValue>();
                lists.Add(key, list);
            }
            list.Add(value);
        }

        /// <summary>
        /// The key's list, or null when the key has none.
        /// </summary>
        public List<TValue> GetList(TKey key)
        {
            lists.TryGetValue(key, out List<TValue> list);
            return list;
        }

        /// <summary>
        /// Replaces the key's list with a copy of the given values.
        /// </summary>
        public void SetList(TKey key, IEnumerable<TValue> values)
        {
            lists[key] = values != null ? new List<TValue>(values) : new List<TValue>();
        }

        /// <summary>
        /// Removes one value from the key's list, and the key when its list becomes empty.
        /// Returns false when the value was not there.
        /// </summary>
        public bool RemoveListItem(TKey key, TValue value)
        {
            if (!lists.TryGetValue(key, out List<TValue> list) || !list.Remove(value))
            {
                return false;
            }
            if (list.Count == 0)
            {
                lists.Remove(key);
            }
            return true;
        }

        /// <summary>
        /// The values of every list, key by key.
        /// </summary>
        public IEnumerable<TValue> GetAllValues()
        {
            return lists.Values.SelectMany(list => list);
        }

        public void Clear()
        {
            lists.Clear();
        }

        public IEnumerator<KeyValuePair<TKey, List<TValue>>> GetEnumerator()
        {
            return lists.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
