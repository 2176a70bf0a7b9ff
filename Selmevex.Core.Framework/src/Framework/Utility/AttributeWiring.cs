using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// An attribute a data connector supplies, with the object types it can be set on and whether
    /// users may change its values.
    /// </summary>
    public class AttributeWiring : IDynamicAttributeInfo
    {
        public AttributeWiring(IDynamicAttributeType attributeType, CoreDynamicObjectTypeCollection applicableObjectTypes, bool canEdit = true)
        {
            AttributeType = attributeType;
            ApplicableObjectTypes = applicableObjectTypes;
            CanEdit = canEdit;
        }

        public IDynamicAttributeType AttributeType { get; }

        public CoreDynamicObjectTypeCollection ApplicableObjectTypes { get; }

        /// <summary>
        /// False makes the attribute read-only on the object types it is added to.
        /// </summary>
        public bool CanEdit { get; }

        /// <summary>The attribute's place in its connector's list (the order the connector shows them in).</summary>
        public int SortIndex { get; set; }
    }
}
