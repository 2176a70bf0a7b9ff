/*
 * Pairs a dynamic attribute id with the text shown for it; ToString returns that text, so any
 * control that displays ToString shows the name.
 */
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>An attribute a find statement can test, with the name shown for it.</summary>
    public class FindViewAttribute
    {
        public FindViewAttribute(DynamicAttributeId attributeId, string displayName)
        {
            AttributeId = attributeId;
            DisplayName = displayName;
        }

        public DynamicAttributeId AttributeId { get; private set; }

        public string DisplayName { get; private set; }

        public override bool Equals(object obj)
        {
            // Equal only when the id and the display name both match; hashing the id alone stays
            // consistent, as equal objects share an id.
            return obj is FindViewAttribute other && Equals(other.AttributeId, AttributeId) && other.DisplayName == DisplayName;
        }

        public override int GetHashCode()
        {
            return AttributeId == null ? 0 : AttributeId.GetHashCode();
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
