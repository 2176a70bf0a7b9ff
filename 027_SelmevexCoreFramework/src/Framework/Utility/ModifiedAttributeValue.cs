using System;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A new value for an attribute, as recorded by a change-attributes step.
    /// </summary>
    [Serializable]
    public class ModifiedAttributeValue
    {
        public ModifiedAttributeValue(DynamicAttributeId attributeId, Type dataType, object attributeValue)
        {
            AttributeId = attributeId;
            DataType = dataType;
            AttributeValue = attributeValue;
        }

        public DynamicAttributeId AttributeId { get; }

        public Type DataType { get; }

        public object AttributeValue { get; }
    }
}
