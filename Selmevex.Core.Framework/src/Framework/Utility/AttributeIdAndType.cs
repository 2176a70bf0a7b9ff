using System;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// An entry of a document's attribute id catalog: the id and the data type of its values.
    /// </summary>
    [Serializable]
    public class AttributeIdAndType
    {
        public AttributeIdAndType(DynamicAttributeId id, Type dataType)
        {
            Id = id;
            DataType = dataType;
        }

        public DynamicAttributeId Id { get; }

        public Type DataType { get; }
    }
}
