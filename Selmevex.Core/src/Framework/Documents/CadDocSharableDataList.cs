/*
 * Keeps a pool of sharable heavy data items twice: in insertion order, and in a dictionary keyed
 * by the id of each item's owning part. Lookup by owner is therefore a direct dictionary lookup,
 * while lookup by process key scans the list. Add and Remove keep the two stores in step.
 */
using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Sharable list
    /// </summary>
    /// <typeparam name="T">Sharable data type</typeparam>
    [Serializable]
    public class CadDocSharableDataList<T> : ICadSharableHeavyList<T>
        where T : class, ICadSharableHeavyData
    {
        public IEnumerable<T> DataList => heavyDataList.AsReadOnly();
        
        public int DataListCount => heavyDataList.Count;

        public void Add(T sharable)
        {
            heavyDataList.Add(sharable);
            // Each owner part may own one item here: a second item with the same OwnerPartId makes
            // Dictionary.Add throw.
            heavyDataOwnerIdMap.Add(sharable.OwnerPartId, sharable);
        }

        public void Remove(int ownerPartId)
        {
            T found = FindSharableHeavyByOwnerId(ownerPartId);
            if (found == null)
            {
                // An owner id with no item is an error here, not a silent no-op.
                throw new Exception("Pool does not contain sharable data");
            }
            heavyDataList.Remove(found);
            heavyDataOwnerIdMap.Remove(ownerPartId);
        }

        public T FindSharableHeavyByProcessKey(string inProcessKey)
        {
            // Linear scan; returns the first item with an equal key, or null.
            return heavyDataList.Find(sharable => sharable.ProcessKey == inProcessKey);
        }

        public T FindSharableHeavyByOwnerId(int entityId)
        {
            // Gives null when the owner id is unknown.
            heavyDataOwnerIdMap.TryGetValue(entityId, out T result);
            return result;
        }

        readonly List<T> heavyDataList = new List<T>();
        readonly Dictionary<int, T> heavyDataOwnerIdMap = new Dictionary<int, T>();
    }
}
