/*
 * Identifies a column of a table attribute by attribute id and column name; the attribute's
 * display name serves only the shown text.
 */
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>A column of a table attribute that a "has column with value" statement tests.</summary>
    public class FindViewTableColumn
    {
        public FindViewTableColumn(DynamicAttributeId attributeId, string attributeDisplayName, string columnName)
        {
            AttributeId = attributeId;
            AttributeDisplayName = attributeDisplayName;
            ColumnName = columnName;
        }

        public DynamicAttributeId AttributeId { get; private set; }

        public string AttributeDisplayName { get; private set; }

        public string ColumnName { get; private set; }

        /// <summary>The text shown: attribute and column.</summary>
        public string DisplayText
        {
            // For display name "Holes" and column "Diameter" this yields "Holes.Diameter"; a null
            // part becomes empty, e.g. ".Diameter".
            get { return AttributeDisplayName + "." + ColumnName; }
        }

        public override bool Equals(object obj)
        {
            // The display name takes no part, so two columns with the same id and column name but
            // different display names are equal.
            return obj is FindViewTableColumn other && Equals(other.AttributeId, AttributeId) && other.ColumnName == ColumnName;
        }

        public override int GetHashCode()
        {
            // XORs the hashes of the same two fields Equals compares, with a null field adding 0.
            return (AttributeId == null ? 0 : AttributeId.GetHashCode()) ^ (ColumnName == null ? 0 : ColumnName.GetHashCode());
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }
}
