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

        /// <summary>
        /// A new value that also records the value the attribute had when it was read from its
        /// file (projects of older versions keep it in the step).
        /// </summary>
        public ModifiedAttributeValue(DynamicAttributeId attributeId, Type dataType, object attributeValue, object originalAttributeValue)
            : this(attributeId, dataType, attributeValue)
        {
            this.originalAttributeValue = originalAttributeValue;
            HasOriginalAttributeValue = true;
        }

        private readonly object originalAttributeValue;

        public DynamicAttributeId AttributeId { get; }

        public Type DataType { get; }

        public object AttributeValue { get; }

        /// <summary>True when the value the attribute had when read is recorded (it may be null).</summary>
        public bool HasOriginalAttributeValue { get; }

        /// <summary>The value the attribute had when it was read; null when none is recorded.</summary>
        public object GetOriginalAttributeValue()
        {
            return originalAttributeValue;
        }
    }
}
