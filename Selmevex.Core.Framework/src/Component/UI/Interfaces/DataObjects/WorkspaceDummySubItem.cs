using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>The "click to show all" line under an item whose sub-items were cut short.</summary>
    public class WorkspaceDummySubItem : WorkspaceSubItem
    {
        public WorkspaceDummySubItem(WorkspaceItem parent, int actionId, string text, bool expandSubItems)
            : base(parent, actionId, text)
        {
            ExpandSubItems = expandSubItems;
        }

        /// <summary>Whether the sub-items are shown expanded once all are listed.</summary>
        public bool ExpandSubItems { get; private set; }
    }
}
