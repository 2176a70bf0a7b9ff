/*
 * Keeps its items in three views: a map by PrimaryId, a list in order of addition, and a list
 * sorted by fingerprint. Enumeration and the first-added item use the insertion order. Fingerprint
 * lookups use the sorted list, which is sorted only when needed. Add, RemoveById and Clear update
 * all three views together. Resort marks the sorted list as stale so it is sorted again before the
 * next lookup, for when fingerprints have changed in place.
 */
using System.Collections;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
   [System.Serializable]
   public class FingerprintedCollection<T> : IEnumerable<T>, IComparer<T>
      where T : IFingerprintable
   {
      public void Add(T item)
      {
         // Dictionary.Add throws on a duplicate primary Id, before the item has gone into the
         // lists, so the views stay in step.
         primaryIdToItemMap.Add(item.PrimaryId, item);

         itemsSortedByFingerprint.Add(item);

         itemsInOrderOfAddition.Add(item);

         // Only the first item added since the last Clear, or since the collection became empty,
         // is recorded.
         if (Equals(firstAddedItem, default(T)))
         {
            firstAddedItem = item;
         }

         sorted = false;
      }

      public T GetFirstAddedItem()
      {
         return firstAddedItem;
      }
      public T FindByPrimaryId(int id)
      {
         primaryIdToItemMap.TryGetValue(id, out T result);
         return result;
      }

      public int Count
      {
         get { return itemsSortedByFingerprint.Count; }
      }

      public void Clear()
      {
         itemsSortedByFingerprint.Clear();
         primaryIdToItemMap.Clear();
         itemsInOrderOfAddition.Clear();

         firstAddedItem = default(T);
      }

      /// <summary>
      /// Enumeration follows the order of addition, not fingerprint order.
      /// </summary>
      IEnumerator<T> IEnumerable<T>.GetEnumerator()
      {
         return itemsInOrderOfAddition.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return itemsInOrderOfAddition.GetEnumerator();
      }

      public IList<T> FindByFingerprint(ICoreFingerprint fingerprint)
      {
         List<T> matchingItems = new List<T>();

         // Sorting is put off until the first lookup after a change, so a run of Adds costs a
         // single sort.
         if (!sorted)
         {
            itemsSortedByFingerprint.Sort(this);
            sorted = true;
         }

         int minIndex = 0;
         int maxIndex = Count - 1;

         while (maxIndex >= minIndex)
         {
            int index = (minIndex + maxIndex) / 2;
            T currentEntry = itemsSortedByFingerprint[index];

            ICoreFingerprint currentFingerprint = currentEntry.Fingerprint;
            // The tolerant comparison decides whether this is a hit. The strict CompareWith
            // decides which half to search next, because the list is sorted by CompareWith. An
            // empty collection gives maxIndex -1, so the loop never runs and an empty list is
            // returned.
            int comparison = fingerprint.CompareWithTolerance(currentFingerprint);
            if (comparison == 0)
            {
               // Items within tolerance can sit on both sides of the hit, so all of them are
               // gathered before the search stops.
               AppendAllMatchingItemsAroundIndex(index, fingerprint, matchingItems);
               break;
            }
            else if (fingerprint.CompareWith(currentFingerprint) < 0)
            {
               maxIndex = index - 1;
            }
            else
            {
               minIndex = index + 1;
            }
         }

         return matchingItems;
      }

      public int Compare(T t1, T t2)
      {
         ICoreFingerprint t1f = t1.Fingerprint;
         return t1f.CompareWith(t2.Fingerprint);
      }

      private void AppendAllMatchingItemsAroundIndex(int index, ICoreFingerprint fingerprint, ICollection<T> matchingItems)
      {
         // Scans left from the hit (inclusive), then right from the next index, and stops at the
         // first fingerprint outside tolerance. Within tolerance, only fingerprints that are
         // exactly equal are added.
         for (int i = index; i >= 0; --i)
         {
            ICoreFingerprint fp = itemsSortedByFingerprint[i].Fingerprint;
            int comparison = fingerprint.CompareWithTolerance(fp);
            if (comparison != 0)
            {
               break;
            }
            if (fingerprint.Equals(fp))
            {
               matchingItems.Add(itemsSortedByFingerprint[i]);
            }
         }
         for (int i = index + 1; i < itemsSortedByFingerprint.Count; ++i)
         {
            ICoreFingerprint fp = itemsSortedByFingerprint[i].Fingerprint;
            int comparison = fingerprint.CompareWithTolerance(fp);
            if (comparison != 0)
            {
               break;
            }
            if (fingerprint.Equals(fp))
            {
               matchingItems.Add(itemsSortedByFingerprint[i]);
            }
         }
      }

      /// <summary>
      /// An Id is removed from all three views. If the first-added item goes, the oldest item left
      /// in insertion order takes its place. If the collection becomes empty, the first-added item
      /// is reset to default.
      /// </summary>
      public void RemoveById(int id)
      {
         primaryIdToItemMap.Remove(id);
         itemsSortedByFingerprint.RemoveAll(item => item.PrimaryId == id);
         itemsInOrderOfAddition.RemoveAll(item => item.PrimaryId == id);
         if (itemsSortedByFingerprint.Count == 0)
         {
            firstAddedItem = default(T);
         }
         else if (firstAddedItem.PrimaryId == id)
         {
            firstAddedItem = itemsInOrderOfAddition[0];
         }
      }

      public bool ContainsId(int id)
      {
         return primaryIdToItemMap.ContainsKey(id);
      }

      public void Resort()
      {
         sorted = false; // Resort the next time FindByFingerprint is invoked.
      }

      private readonly Dictionary<int, T> primaryIdToItemMap = new Dictionary<int, T>();
      private readonly List<T> itemsSortedByFingerprint = new List<T>();
      private readonly List<T> itemsInOrderOfAddition = new List<T>();
      private T firstAddedItem;
      /// <summary>
      /// False after any Add. It becomes true again when FindByFingerprint sorts the list.
      /// </summary>
      private bool sorted;
   }
}
