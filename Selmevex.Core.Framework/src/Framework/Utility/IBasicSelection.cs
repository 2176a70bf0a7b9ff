using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The current selection of the workstation: the selected entities (occurrences, faces,
    /// queries...) in the order they were added, with the change event every view follows.
    /// </summary>
    public interface IBasicSelection : IEnumerable<ISelectedItem>
    {
        event EventHandler<SelectionChangedEventArgs<ISelectedItem>> SelectionChanged;

        int Count { get; }

        /// <summary>The item added last, null when none.</summary>
        ISelectedItem LastItemAdded { get; }

        /// <summary>The id of the selected query, -1 when no query is selected.</summary>
        int SelectedQueryId { get; }

        int ComponentOccurrenceCount { get; }

        bool IsAnyAssemblyOccurrenceSelected { get; }

        bool IsAnyComponentOccurrenceSelected { get; }

        bool IsAnyFaceSelected { get; }

        bool IsAnyGdtOccurrenceSelected { get; }

        bool IsAnySupplementalGeometryOccurrenceSelected { get; }

        void Add(ISelectedItem item);

        void Clear();

        /// <summary>Replaces the selection by the items.</summary>
        void MakeCurrentSelection(params ISelectedItem[] items);

        /// <summary>Adds and removes items in one change.</summary>
        void AddAndRemoveItemsInCurrentSelection(IEnumerable<ISelectedItem> itemsToAdd, IEnumerable<ISelectedItem> itemsToRemove);

        /// <summary>The items whose entity type is one of the filter's kinds.</summary>
        IEnumerable<ISelectedItem> GetFilteredItems(EntityType filter);

        void RemoveItemsWithEntityId(int entityId);

        void RemoveItemsWithEntityType(EntityType entityType);

        void RemoveNonFaceItem(ISelectedItem item);

        bool ContainsFaceItemOnPart(int occurrenceId);

        bool ContainsNonFaceItem(int entityId);

        bool ContainsNonFaceItem(EntityType entityType, int entityId);
    }
}
