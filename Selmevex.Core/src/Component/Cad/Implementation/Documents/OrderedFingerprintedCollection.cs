/*
 * Keeps items in insertion order while delegating lookup by primary id or fingerprint to an inner
 * FingerprintedCollection. The list holds only ids, so enumeration and the indexer turn each id
 * back into an item through that store. Add and RemoveById update both the store and the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Interfaces.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
  [Serializable]
  public class OrderedFingerprintedCollection<T> : IEnumerable<T> where T : IFingerprintable
  {
    public IEnumerator<T> GetEnumerator()
    {
      // Select is deferred, so each id is looked up only when enumeration reaches it.
      return orderedCollection.Select(id => fingerprintedCollection.FindByPrimaryId(id)).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }


    public void Add(T item)
    {
      fingerprintedCollection.Add(item);
      // If the store's Add throws, this line is not reached and the id is not recorded.
      orderedCollection.Add(item.PrimaryId);
    }

    public T FindByPrimaryId(int id)
    {
      return fingerprintedCollection.FindByPrimaryId(id);
    }

    public int Count
    {
      get { return orderedCollection.Count; }
    }

    public IList<T> FindByFingerprint(ICoreFingerprint fingerprint)
    {
      return fingerprintedCollection.FindByFingerprint(fingerprint);
    }

    public void RemoveById(int id)
    {
      fingerprintedCollection.RemoveById(id);
      // RemoveAll drops every copy of the id, so an item added twice leaves the order entirely.
      orderedCollection.RemoveAll(item => item == id);
    }

    public bool ContainsId(int id)
    {
      return fingerprintedCollection.ContainsId(id);
    }

    private readonly FingerprintedCollection<T> fingerprintedCollection = new FingerprintedCollection<T>();
    private readonly List<int> orderedCollection = new List<int>();

    public T this[int index]
    {
      get
      {
        // The index is a position in insertion order, not a primary id, so an out-of-range index
        // throws from the List.
        var id = orderedCollection[index];
        return fingerprintedCollection.FindByPrimaryId(id);
      }
    }
  }
}
