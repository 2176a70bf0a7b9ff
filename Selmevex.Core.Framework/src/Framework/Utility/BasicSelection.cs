/*
 * Keeps the workstation's selected items as an ordered list with no nulls and no repeats, as
 * judged by each item's own equality. Each changing method first works out which items were really
 * added and which removed, then updates the list and LastItemAdded. It raises SelectionChanged
 * only when at least one item came or went. The read-only properties are worked out afresh from
 * the list on every call, and enumeration walks a copy of the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The workstation's selection list; every change raises SelectionChanged once.</summary>
    public class BasicSelection : IBasicSelection
    {
        /// <summary>
        /// Kept in the order items arrived; every adding path checks Contains or applies Distinct
        /// first, so no item appears twice.
        /// </summary>
        private readonly List<ISelectedItem> items = new List<ISelectedItem>();

        public event EventHandler<SelectionChangedEventArgs<ISelectedItem>> SelectionChanged;

        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>
        /// Add, MakeCurrentSelection and AddAndRemoveItemsInCurrentSelection set this, Clear resets
        /// it to null, and RemoveWhere moves it back when the item leaves.
        /// </summary>
        public ISelectedItem LastItemAdded { get; private set; }

        public int SelectedQueryId
        {
            get
            {
                // The first query item in list order wins; -1 means no query is selected.
                var query = items.FirstOrDefault(item => item.TypeOfEntity == EntityType.Query);
                return query == null ? -1 : query.EntityId;
            }
        }

        public int ComponentOccurrenceCount
        {
            // Items that carry face info are left out, so only occurrences picked as a whole are
            // counted.
            get { return items.Count(item => IsComponentOccurrence(item.TypeOfEntity) && !item.HasFaceInfo); }
        }

        public bool IsAnyAssemblyOccurrenceSelected
        {
            get { return items.Any(item => item.TypeOfEntity == EntityType.AssemblyOccurrence || item.TypeOfEntity == EntityType.RootOccurrence); }
        }

        public bool IsAnyComponentOccurrenceSelected
        {
            get { return items.Any(item => IsComponentOccurrence(item.TypeOfEntity)); }
        }

        public bool IsAnyFaceSelected
        {
            get { return items.Any(item => item.HasFaceInfo); }
        }

        public bool IsAnyGdtOccurrenceSelected
        {
            get { return items.Any(item => item.TypeOfEntity == EntityType.GdtOccurrence); }
        }

        public bool IsAnySupplementalGeometryOccurrenceSelected
        {
            get { return items.Any(item => item.TypeOfEntity == EntityType.SupplementalGeometryOccurrence || item.TypeOfEntity == EntityType.SupplementalGeometry); }
        }

        /// <summary>
        /// Root and assembly occurrences count as components along with part occurrences.
        /// </summary>
        private static bool IsComponentOccurrence(EntityType type)
        {
            return type == EntityType.AssemblyOccurrence || type == EntityType.PartOccurrence || type == EntityType.RootOccurrence;
        }

        public void Add(ISelectedItem item)
        {
            // Null or an item already present changes nothing and raises no event.
            if (item == null || items.Contains(item))
            {
                return;
            }

            items.Add(item);
            LastItemAdded = item;
            Raise(new[] { item }, null);
        }

        public void Clear()
        {
            if (items.Count == 0)
            {
                return;
            }

            // The list is copied before it is cleared so the event can still report every removed
            // item; added is null here.
            var removed = items.ToList();
            items.Clear();
            LastItemAdded = null;
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs<ISelectedItem>(null, removed, SelectionChangeType.RemoveAll));
        }

        public void MakeCurrentSelection(params ISelectedItem[] newItems)
        {
            // A null array counts as empty; nulls are dropped and repeats collapse to their first
            // place, keeping order.
            var wanted = (newItems ?? new ISelectedItem[0]).Where(item => item != null).Distinct().ToList();
            // The differences are taken against the old list before it is replaced.
            var removed = items.Where(item => !wanted.Contains(item)).ToList();
            var added = wanted.Where(item => !items.Contains(item)).ToList();
            items.Clear();
            items.AddRange(wanted);
            LastItemAdded = wanted.LastOrDefault();
            // Only membership counts: with [A, B] selected, passing (B, A) reorders the list and
            // sets LastItemAdded to A, but added and removed are both empty, so no event is
            // raised.
            if (added.Count > 0 || removed.Count > 0)
            {
                Raise(added, removed);
            }
        }

        public void AddAndRemoveItemsInCurrentSelection(IEnumerable<ISelectedItem> itemsToAdd, IEnumerable<ISelectedItem> itemsToRemove)
        {
            // List.Remove is the filter, so only items that were really present are reported; an
            // item named twice is removed and reported once.
            var removed = (itemsToRemove ?? new ISelectedItem[0]).Where(items.Remove).ToList();
            var added = new List<ISelectedItem>();
            // Removals run first, so an item in both arguments is taken out, put back at the end,
            // and reported in both lists.
            foreach (var item in itemsToAdd ?? new ISelectedItem[0])
            {
                if (item != null && !items.Contains(item))
                {
                    items.Add(item);
                    added.Add(item);
                    LastItemAdded = item;
                }
            }

            if (added.Count > 0 || removed.Count > 0)
            {
                Raise(added, removed);
            }
        }

        public IEnumerable<ISelectedItem> GetFilteredItems(EntityType filter)
        {
            // A bitwise test, so filter may join several flags and an item matches when it shares
            // any one of them; the result is a copy.
            return items.Where(item => (item.TypeOfEntity & filter) != 0).ToList();
        }

        public void RemoveItemsWithEntityId(int entityId)
        {
            RemoveWhere(item => item.EntityId == entityId);
        }

        public void RemoveItemsWithEntityType(EntityType entityType)
        {
            RemoveWhere(item => item.TypeOfEntity == entityType);
        }

        public void RemoveNonFaceItem(ISelectedItem item)
        {
            RemoveWhere(existing => !existing.HasFaceInfo && existing.Equals(item));
        }

        public bool ContainsFaceItemOnPart(int occurrenceId)
        {
            return items.Any(item => item.HasFaceInfo && item.ParentOccurrenceId == occurrenceId);
        }

        public bool ContainsNonFaceItem(int entityId)
        {
            return items.Any(item => !item.HasFaceInfo && item.EntityId == entityId);
        }

        public bool ContainsNonFaceItem(EntityType entityType, int entityId)
        {
            return items.Any(item => !item.HasFaceInfo && item.TypeOfEntity == entityType && item.EntityId == entityId);
        }

        /// <summary>
        /// All matches are collected first so one event carries the whole batch.
        /// </summary>
        private void RemoveWhere(Func<ISelectedItem, bool> predicate)
        {
            var removed = items.Where(predicate).ToList();
            if (removed.Count == 0)
            {
                return;
            }

            items.RemoveAll(item => removed.Contains(item));
            // If the last added item went, the last remaining item takes its place, or null when
            // the list is empty.
            if (LastItemAdded != null && removed.Contains(LastItemAdded))
            {
                LastItemAdded = items.LastOrDefault();
            }

            Raise(null, removed);
        }

        private void Raise(IEnumerable<ISelectedItem> added, IEnumerable<ISelectedItem> removed)
        {
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs<ISelectedItem>(added, removed));
        }

        public IEnumerator<ISelectedItem> GetEnumerator()
        {
            // Walks a copy, so the selection may change during the loop without breaking it.
            return items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
