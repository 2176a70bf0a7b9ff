using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>A line under a workspace item (an imported instance, an attribute, a "show all" line).</summary>
    public abstract class WorkspaceSubItem
    {
        protected WorkspaceSubItem(WorkspaceItem parent, int actionId, string text)
        {
            Parent = parent;
            ActionId = actionId;
            Text = text;
        }

        public WorkspaceItem Parent { get; private set; }

        /// <summary>The recipe action the line belongs to.</summary>
        public int ActionId { get; private set; }

        public string Text { get; private set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
