/*
 * Keeps items in a keyed FingerprintedCollection and their primary ids in a list that records
 * insertion order. Add and RemoveById update both. Enumeration and the indexer walk the id list
 * and look each item up by id.
 */
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.Documents
{
    [Serializable]
    public class OrderedFingerprintedCollection<T> : IEnumerable<T> where T : IFingerprintable
    {
        public IEnumerator<T> GetEnumerator()
        {
            // Each item is looked up by id only as the enumeration reaches it.
            return orderedCollection.Select(id => fingerprintedCollection.FindByPrimaryId(id)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        public void Add(T item)
        {
            fingerprintedCollection.Add(item);
            orderedCollection.Add(item.PrimaryId);
        }

        public T FindByPrimaryId(int id)
        {
            return fingerprintedCollection.FindByPrimaryId(id);
        }

        /// <summary>
        /// Counts entries in the id list, not in the keyed store.
        /// </summary>
        public int Count => orderedCollection.Count;

        public IList<T> FindByFingerprint(ICoreFingerprint fingerprint)
        {
            return fingerprintedCollection.FindByFingerprint(fingerprint);
        }

        public void RemoveById(int id)
        {
            fingerprintedCollection.RemoveById(id);
            // RemoveAll drops every list entry holding this id, including repeats.
            orderedCollection.RemoveAll(item=>item==id);
        }

        private readonly FingerprintedCollection<T> fingerprintedCollection = new FingerprintedCollection<T>();
        private readonly List<int> orderedCollection = new List<int>();

        public bool ContainsId(int id)
        {
            return fingerprintedCollection.ContainsId(id);
        }

        /// <summary>
        /// The index is a position in insertion order, not a primary id.
        /// </summary>
        public T this[int index] => fingerprintedCollection.FindByPrimaryId(orderedCollection[index]);
    }
}
