using System;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// An attribute value as read from a saved document, before it is given back to its object.
    /// </summary>
    [Serializable]
    public class OfflineAttributeValue
    {
        /// <param name="actionId">The action that set the value, or -1 for the object's own action.</param>
        public OfflineAttributeValue(DynamicAttributeId attributeId, object attributeValue, bool suppressed, int actionId)
        {
            AttributeId = attributeId;
            AttributeValue = attributeValue;
            Suppressed = suppressed;
            ActionId = actionId;
        }

        public DynamicAttributeId AttributeId { get; }

        public object AttributeValue { get; }

        /// <summary>
        /// True for an imported attribute the user chose not to keep in the schema.
        /// </summary>
        public bool Suppressed { get; }

        public int ActionId { get; }
    }
}
