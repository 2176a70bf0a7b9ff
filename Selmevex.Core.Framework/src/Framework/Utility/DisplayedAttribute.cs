using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>An attribute named in the attribute inspector (selected, or listed for deletion).</summary>
    public class DisplayedAttribute
    {
        public DisplayedAttribute(DynamicAttributeId attributeId, string name, AttributeViewModel viewModel)
        {
            AttributeId = attributeId;
            Name = name;
            ViewModel = viewModel;
        }

        /// <summary>The attribute's id; DynamicAttributeId.InvalidId for a name typed by the user.</summary>
        public DynamicAttributeId AttributeId { get; private set; }

        public string Name { get; private set; }

        public AttributeViewModel ViewModel { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
