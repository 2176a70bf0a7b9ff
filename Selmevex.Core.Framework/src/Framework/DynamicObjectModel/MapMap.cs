using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// A two-level dictionary: an outer key leads to a dictionary from inner keys to values.
    /// Reading a missing entry gives the default value.
    /// </summary>
    [Serializable]
    public class MapMap<TOuter, TInner, TValue>
    {
        private readonly Dictionary<TOuter, Dictionary<TInner, TValue>> maps;
        private readonly int innerCapacity;

        public MapMap(int outerCapacity, int innerCapacity)
        {
            maps = new Dictionary<TOuter, Dictionary<TInner, TValue>>(outerCapacity);
            this.innerCapacity = innerCapacity;
        }

        public IEnumerable<TOuter> OuterKeys => maps.Keys;

        public TValue this[TOuter outerKey, TInner innerKey]
        {
            get
            {
                TValue value = default(TValue);
                if (maps.TryGetValue(outerKey, out Dictionary<TInner, TValue> inner))
                {
                    inner.TryGetValue(innerKey, out value);
                }
                return value;
            }
            set
            {
                InnerMap(outerKey)[innerKey] = value;
            }
        }

        /// <summary>
        /// Sets the value; an existing entry is replaced.
        /// </summary>
        public void Add(TOuter outerKey, TInner innerKey, TValue value)
        {
            this[outerKey, innerKey] = value;
        }

        public IEnumerable<TInner> GetInnerKeys(TOuter outerKey)
        {
            return maps.TryGetValue(outerKey, out Dictionary<TInner, TValue> inner) ? inner.Keys : Enumerable.Empty<TInner>();
        }

        public IEnumerable<TValue> GetValues(TOuter outerKey)
        {
            return maps.TryGetValue(outerKey, out Dictionary<TInner, TValue> inner) ? inner.Values : Enumerable.Empty<TValue>();
        }

        /// <summary>
        /// Removes every entry under the outer key.
        /// </summary>
        public void Clear(TOuter outerKey)
        {
            maps.Remove(outerKey);
        }

        /// <summary>
        /// Removes one entry, and the outer key when nothing is left under it. Returns false when
        /// the entry was not there.
        /// </summary>
        public bool RemoveInnerKeyAndRemoveOuterKeyIfEmpty(TOuter outerKey, TInner innerKey)
        {
            if (innerKey == null || !maps.TryGetValue(outerKey, out Dictionary<TInner, TValue> inner) || !inner.Remove(innerKey))
            {
                return false;
            }
            if (inner.Count == 0)
            {
                maps.Remove(outerKey);
            }
            return true;
        }

        /// <summary>
        /// Applies a change that may alter the inner keys' hash codes. Every inner dictionary is
        /// rebuilt from the changed keys; keys that become equal keep the last value.
        /// </summary>
        public void HashcodeSafeInnerKeyFixup(Func<TInner, TInner> fixup)
        {
            foreach (TOuter outerKey in maps.Keys.ToList())
            {
                List<KeyValuePair<TInner, TValue>> entries = maps[outerKey].ToList();
                Dictionary<TInner, TValue> rebuilt = new Dictionary<TInner, TValue>(Math.Max(entries.Count, innerCapacity));
                foreach (KeyValuePair<TInner, TValue> entry in entries)
                {
                    rebuilt[fixup(entry.Key)] = entry.Value;
                }
                maps[outerKey] = rebuilt;
            }
        }

        private Dictionary<TInner, TValue> InnerMap(TOuter outerKey)
        {
            if (!maps.TryGetValue(outerKey, out Dictionary<TInner, TValue> inner))
            {
                inner = new Dictionary<TInner, TValue>(innerCapacity);
                maps.Add(outerKey, inner);
            }
            return inner;
        }
    }
}
