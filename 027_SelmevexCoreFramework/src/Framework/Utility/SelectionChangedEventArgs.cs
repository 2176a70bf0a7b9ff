using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// What a change of a selection added and removed.
    /// </summary>
    public class SelectionChangedEventArgs<T> : EventArgs
    {
        public SelectionChangedEventArgs(IEnumerable<T> addedItems, IEnumerable<T> removedItems)
        {
            AddedItems = new List<T>(addedItems ?? new T[0]).AsReadOnly();
            RemovedItems = new List<T>(removedItems ?? new T[0]).AsReadOnly();
        }

        public IList<T> AddedItems { get; }

        public IList<T> RemovedItems { get; }
    }
}
