/*
 * An immutable key pairing an attribute id with a column name, with value equality so it can serve
 * in sets and as a dictionary key.
 */
using System;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// An attribute id plus a column name, naming one column of a table-valued attribute.
    /// </summary>
    [Serializable]
    public sealed class AttributeIdAndColumnName : IEquatable<AttributeIdAndColumnName>
    {
        public AttributeIdAndColumnName(DynamicAttributeId attributeId, string columnName)
        {
            AttributeId = attributeId;
            ColumnName = columnName;
        }

        public DynamicAttributeId AttributeId { get; }

        public string ColumnName { get; }

        public bool Equals(AttributeIdAndColumnName other)
        {
            // Column names compare ordinally, so case counts: "Width" and "width" are different
            // keys. Attribute ids compare with DynamicAttributeId's == operator.
            return other != null && AttributeId == other.AttributeId && string.Equals(ColumnName, other.ColumnName, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AttributeIdAndColumnName);
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 spreads the attribute hash before the XOR; a null column name
            // contributes 0.
            return (AttributeId.GetHashCode() * 397) ^ (ColumnName != null ? ColumnName.GetHashCode() : 0);
        }
    }
}
