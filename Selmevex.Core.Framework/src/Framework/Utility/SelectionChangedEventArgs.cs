using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// What a change of a selection added and removed, and what kind of change it was.
    /// </summary>
    public class SelectionChangedEventArgs<T> : EventArgs
    {
        /// <summary>The kind follows from the items: both added and removed is a replace.</summary>
        public SelectionChangedEventArgs(IEnumerable<T> addedItems, IEnumerable<T> removedItems)
            : this(addedItems, removedItems, null)
        {
        }

        public SelectionChangedEventArgs(IEnumerable<T> addedItems, IEnumerable<T> removedItems, SelectionChangeType? changeType)
        {
            AddedItems = new List<T>(addedItems ?? new T[0]).AsReadOnly();
            RemovedItems = new List<T>(removedItems ?? new T[0]).AsReadOnly();
            ChangeType = changeType ?? (AddedItems.Count > 0
                ? (RemovedItems.Count > 0 ? SelectionChangeType.Replace : SelectionChangeType.Add)
                : SelectionChangeType.Remove);
        }

        public IList<T> AddedItems { get; }

        public IList<T> RemovedItems { get; }

        public SelectionChangeType ChangeType { get; }
    }
}
