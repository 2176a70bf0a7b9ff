using System;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Refers to an attribute either by id or, when the id is not known in advance (such as for
    /// an attribute a data connector creates when it loads), by display name and data connector.
    /// The name is resolved against an object type when the reference is used.
    /// </summary>
    [Serializable]
    public sealed class LateBindingAttributeId : IEquatable<LateBindingAttributeId>
    {
        public LateBindingAttributeId(DynamicAttributeId attributeId)
        {
            AttributeId = attributeId;
            DataConnectorId = AttributeDataConnectorId.InvalidId;
        }

        public LateBindingAttributeId(string attributeName, AttributeDataConnectorId dataConnectorId)
        {
            AttributeId = DynamicAttributeId.InvalidId;
            AttributeName = attributeName;
            DataConnectorId = dataConnectorId ?? AttributeDataConnectorId.InvalidId;
        }

        /// <summary>
        /// The id, or InvalidId for a reference by name.
        /// </summary>
        public DynamicAttributeId AttributeId { get; }

        /// <summary>
        /// The display name, or null for a reference by id.
        /// </summary>
        public string AttributeName { get; }

        /// <summary>
        /// The connector that supplies the named attribute, or InvalidId for any connector.
        /// </summary>
        public AttributeDataConnectorId DataConnectorId { get; }

        public bool Equals(LateBindingAttributeId other)
        {
            return other != null &&
                   AttributeId == other.AttributeId &&
                   string.Equals(AttributeName, other.AttributeName, StringComparison.Ordinal) &&
                   Equals(DataConnectorId, other.DataConnectorId);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LateBindingAttributeId);
        }

        public override int GetHashCode()
        {
            return AttributeId.GetHashCode() ^ (AttributeName != null ? AttributeName.GetHashCode() : 0);
        }

        public override string ToString()
        {
            return AttributeName ?? AttributeId.ToString();
        }
    }
}
