/*
 * Extends WorkspaceSubItem with the id of an entity; parent, action id and text go to the base
 * constructor, and the id stays fixed after construction.
 */
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>An instance or document an import brought in.</summary>
    public class WorkspaceImportSubItem : WorkspaceSubItem
    {
        public WorkspaceImportSubItem(WorkspaceItem parent, int actionId, string text, int entityId)
            : base(parent, actionId, text)
        {
            EntityId = entityId;
        }

        public int EntityId { get; private set; }
    }
}
