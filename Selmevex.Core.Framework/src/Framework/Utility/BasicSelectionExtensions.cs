using System.Linq;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Selection helpers that work by entity id.
    /// </summary>
    public static class BasicSelectionExtensions
    {
        /// <summary>
        /// Deselects the entity itself; faces selected on it stay selected. Raises one change.
        /// </summary>
        public static void RemoveNonFaceItem(this IBasicSelection selection, int entityId)
        {
            var items = selection.Where(item => !item.HasFaceInfo && item.EntityId == entityId).ToList();
            if (items.Count > 0)
            {
                selection.AddAndRemoveItemsInCurrentSelection(Enumerable.Empty<ISelectedItem>(), items);
            }
        }
    }
}
