using System;
using System.Collections;
using System.Collections.Generic;
using Selmevex.Core.Framework.Interfaces.Utility;
using System.Linq;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// Used as a collection of IFingerprintable items, from which items can be retrieved either by primary ID or by fingerprint
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [Serializable]
    public class FingerprintedCollection<T> : IEnumerable<T>, IEnumerable, IComparer<T> where T : IFingerprintable
    {
        private readonly Dictionary<int, T> primaryIdToItemMap = new Dictionary<int, T>();
        private readonly List<T> itemsSortedByFingerprint = new List<T>();
        private bool sorted;

        /// <summary>
        /// add item to this collection
        /// </summary>
        /// <param name="item"></param>
        public void Add(T item)
        {
            // The list and the map are kept in step; the map keeps the first item added for each
            // PrimaryId.
            this.itemsSortedByFingerprint.Add(item);
            if (!primaryIdToItemMap.ContainsKey(item.PrimaryId))
            {
                primaryIdToItemMap.Add(item.PrimaryId, item);
            }
            // Records the first item only while the field still holds default(T), including after
            // Clear.
            if (Object.Equals(this.firstAddedItem, default(T)))
            {
                this.firstAddedItem = item;
            }
            // Sorting is deferred to the next fingerprint lookup, so repeated Adds cost no sort
            // each.
            sorted = false;
        }

        private T firstAddedItem;

        public T GetFirstAddedItem()
        {
            return firstAddedItem;
        }


        /// <summary>
        /// Return the **first** item with the given id.  Should only be used for view placements, 
        /// where each item only has one component occurrence listed for it.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public T FindByPrimaryId(int id)
        {
            T result;
            // Returns default(T) when the id is absent.
            primaryIdToItemMap.TryGetValue(id, out result);
            return result;
        }

        public int Count
        {
            // Counts the list, which may differ from the number of items enumerated through the
            // map.
            get { return itemsSortedByFingerprint.Count; }
        }

        /// <summary>
        /// empty this collection
        /// </summary>
        public void Clear()
        {
            itemsSortedByFingerprint.Clear();
            primaryIdToItemMap.Clear();
            // Clear leaves sorted as it is, which stays correct because an empty list is trivially
            // sorted.
            firstAddedItem = default(T);
            }

        #region IEnumerable<T> Members

        /// <summary>
        /// Return the enumerator from the lookup dictionary,  The dictionary contains a *UNIQUE* mapping from 
        /// entity ID to entity.  This has the effect of eliminating multiple CAEntity items that have the same 
        /// IPrimaryxxx, although this should really never happen.  
        /// For placements, this unique mapping is precisely what is needed:  each entity should only be placed 
        /// in the view once.
        /// </summary>
        /// <returns></returns>
        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            // Enumerates one item per PrimaryId, in dictionary order rather than fingerprint or
            // insertion order.
            return primaryIdToItemMap.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return primaryIdToItemMap.Values.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Finds all items matching the given fingerprint
        /// </summary>
        /// <param name="fingerprint"></param>
        /// <returns></returns>
        public IList<T> FindByFingerprint(ICoreFingerprint fingerprint)
        {
            List<T> matchingItems = new List<T>();

            if (!sorted)
            {
                // The collection is its own comparer, ordering by CompareWith.
                this.itemsSortedByFingerprint.Sort(this);
                sorted = true;
            }

            // do a binary search
            int lowIndex = 0;
            int highIndex = Count - 1;

            // The search stops on the first tolerance match; CompareWith only decides which half
            // to continue in.
            while (highIndex >= lowIndex)
            {
                // Low and high are both below Count, so their sum stays within int range for any
                // list a process can hold.
                int midIndex = (lowIndex + highIndex) / 2;
                T item = this.itemsSortedByFingerprint[midIndex];
                ICoreFingerprint candidateFingerprint = item.Fingerprint;
                if (fingerprint.CompareWithTolerance(candidateFingerprint) == 0)
                {
                    // Tolerance matches sit next to each other in the sorted list, so the
                    // neighbours are scanned from the hit.
                    AppendAllMatchingItemsAroundIndex(midIndex, fingerprint, matchingItems);
                    break;
                }
                else
                {
                    if (fingerprint.CompareWith(candidateFingerprint) < 0)
                    {
                        highIndex = midIndex - 1;
                    }
                    else
                    {
                        lowIndex = midIndex + 1;
                    }
                }
            }

            // An empty list means nothing came within tolerance; an empty collection returns empty
            // at once.
            return matchingItems;
        }

        public int Compare(T t1, T t2)
        {
            return t1.Fingerprint.CompareWith(t2.Fingerprint);
        }

        /// <summary>
        /// Look at items around the given index that match the given fingerprint, and append them to the list
        /// </summary>
        /// <param name="index"></param>
        /// <param name="fingerprint"></param>
        /// <param name="matchingItems"></param>
        private void AppendAllMatchingItemsAroundIndex(int index, ICoreFingerprint fingerprint, ICollection<T> matchingItems)
        {
            // look backwards until things no longer match
            for (int i = index; i >= 0; i--)
            {
                ICoreFingerprint itemFingerprint = this.itemsSortedByFingerprint[i].Fingerprint;
                // Both scans stop at the first item outside tolerance, so only the contiguous run
                // around the hit is examined.
                if (fingerprint.CompareWithTolerance(itemFingerprint) != 0)
                {
                    // no longer have "close" matches
                    break;
                }
                // Within the close run only exactly equal fingerprints are returned.
                if (fingerprint.Equals(itemFingerprint))
                {
                    matchingItems.Add(this.itemsSortedByFingerprint[i]);
                }
            }
            // Starts one past the hit, since the backward loop already checked the hit itself.
            for (int i = index + 1; i < this.itemsSortedByFingerprint.Count; i++)
            {
                ICoreFingerprint itemFingerprint = this.itemsSortedByFingerprint[i].Fingerprint;
                if (fingerprint.CompareWithTolerance(itemFingerprint) != 0)
                {
                    // no longer have "close" matches
                    break;
                }
                if (fingerprint.Equals(itemFingerprint))
                {
                    matchingItems.Add(this.itemsSortedByFingerprint[i]);
                }
            }
        }

        /// <summary>
        /// Remove ALL items with the the given ID from this collection
        /// </summary>
        /// <param name="id"></param>
        public void RemoveById(int id)
        {
            primaryIdToItemMap.Remove(id);
            // Removes every list entry with this id, while the map held at most one.
            itemsSortedByFingerprint.RemoveAll(item => item.PrimaryId == id);

            if (itemsSortedByFingerprint.Count == 0)
            {
                this.firstAddedItem = default(T);
            }
            else
            {
                // The replacement first item is the first in fingerprint order, not the next one
                // added.
                if (firstAddedItem.PrimaryId == id)
                { 
                    firstAddedItem = itemsSortedByFingerprint[0];
                }
            }
        }

        /// <summary>
        /// Check containment of item in this collection
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool ContainsId(int id)
        {
            return primaryIdToItemMap.ContainsKey(id);
        }

        /// <summary>
        /// When an entity's fingerprint is altered we need to call this to mark the collection as unsorted
        /// </summary>
        public void Resort()
        {
            // Must be called after any fingerprint change, otherwise the binary search runs on a
            // stale order and can miss items.
            sorted = false;
        }
    }
}
