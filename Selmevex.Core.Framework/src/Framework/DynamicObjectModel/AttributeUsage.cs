using System;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// Records that a recipe step uses an attribute on an object type, so the attribute is not
    /// removed while in use.
    /// </summary>
    [Serializable]
    public class AttributeUsage
    {
        public AttributeUsage(DynamicObjectTypeAttributeIdTuple attributeIdTuple, string attributeDisplayName, string description)
        {
            AttributeIdTuple = attributeIdTuple;
            AttributeDisplayName = attributeDisplayName;
            Description = description;
        }

        public DynamicObjectTypeAttributeIdTuple AttributeIdTuple { get; }

        public DynamicObjectTypeId ObjectTypeId => AttributeIdTuple.ObjectTypeId;

        public DynamicAttributeId AttributeId => AttributeIdTuple.AttributeId;

        public string AttributeDisplayName { get; }

        /// <summary>
        /// What uses the attribute, for messages.
        /// </summary>
        public string Description { get; }
    }
}
