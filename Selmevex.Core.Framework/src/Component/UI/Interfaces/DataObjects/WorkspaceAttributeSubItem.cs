using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>A workspace attribute an import or attribute action set.</summary>
    public class WorkspaceAttributeSubItem : WorkspaceSubItem
    {
        public WorkspaceAttributeSubItem(WorkspaceItem parent, string text, DynamicAttributeId attributeId, string toolTip)
            : base(parent, parent?.CommandArgs?.ActionId ?? -1, text)
        {
            AttributeId = attributeId;
            ToolTip = toolTip;
        }

        public DynamicAttributeId AttributeId { get; private set; }

        /// <summary>The attribute's full name where it differs from the text, else null.</summary>
        public string ToolTip { get; private set; }
    }
}
