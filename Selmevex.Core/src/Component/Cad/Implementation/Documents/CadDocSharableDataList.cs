/*
 * A pool of sharable heavy data, kept both as an ordered list and as a map from owner part id to
 * item. Add and Remove update the two together. Lookups by owner id go through the map, and
 * lookups by process key search the list in order.
 */
using System.Collections.Generic;

using Selmevex.Core.Component.Cad.Interfaces.Documents;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [System.Serializable]
    public class CadDocSharableDataList<T>: ICadSharableHeavyList<T> where T : class, ICadSharableHeavyData
    {
        #region Data
        /// <summary>
        /// Keeps insertion order and backs DataList, which is handed out as a read-only view.
        /// </summary>
        private readonly List<T> heavyDataList = new List<T>();
        /// <summary>
        /// Holds at most one item per owner part id, keyed by OwnerPartId as it was when Add ran.
        /// </summary>
        private readonly Dictionary<int, T> heavyDataOwnerIdMap = new Dictionary<int, T>();
        #endregion

        #region ICadSharableHeavyList Members

        public IEnumerable<T> DataList
        {
            get { return heavyDataList.AsReadOnly(); }
        }

        public int DataListCount
        {
            get { return heavyDataList.Count; }
        }

        /// <summary>
        /// Adds the specified sharable data to the pool, keyed by its owner part id.
        /// </summary>
        /// <param name="sharable"></param>
        public void Add(T sharable)
        {
            // The item must already have its owner set. A second item with the same owner id makes
            // the dictionary Add throw.
            heavyDataList.Add(sharable);
            heavyDataOwnerIdMap.Add(sharable.OwnerPartId, sharable);
        }

        /// <summary>
        /// Removes the sharable data owned by the specified part from the pool.
        /// </summary>
        /// <param name="ownerPartId"></param>
        public void Remove(int ownerPartId)
        {
            // An unknown owner id raises an exception instead of being ignored.
            T heavyData = FindSharableHeavyByOwnerId(ownerPartId);
            if (heavyData == null)
            {
                throw new System.Exception("Pool does not contain sharable data");
            }
            heavyDataList.Remove(heavyData);
            heavyDataOwnerIdMap.Remove(ownerPartId);
        }

        public T FindSharableHeavyByProcessKey(string inProcessKey)
        {
            // A linear search that returns the first item with an equal key, or null.
            return heavyDataList.Find(sharable => sharable.ProcessKey == inProcessKey);
        }

        public T FindSharableHeavyByOwnerId(int entityId)
        {
            T sharableHeavyData;
            // TryGetValue leaves the out value null on a miss, so an unknown id returns null.
            heavyDataOwnerIdMap.TryGetValue(entityId,out sharableHeavyData);
            return sharableHeavyData;
        }
        #endregion
    }
}
