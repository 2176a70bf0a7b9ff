using System;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// One condition of a query: which attribute of which object type, how it is compared with
    /// the search text, and how the object it is checked on relates to the object being
    /// searched.
    /// </summary>
    [Serializable]
    public class QueryToken
    {
        public DynamicObjectTypeId ObjectTypeId { get; set; } = DynamicObjectTypeId.InvalidId;

        /// <summary>
        /// The attribute compared, bound by id or by name.
        /// </summary>
        public LateBindingAttributeId Lbaid { get; set; }

        /// <summary>
        /// For table-valued attributes, the column compared; null otherwise.
        /// </summary>
        public AttributeIdAndColumnName ColumnSpecification { get; set; }

        public QueryOperator Operator { get; set; }

        public QueryRelationship Relationship { get; set; }

        /// <summary>
        /// True when the condition is negated.
        /// </summary>
        public bool Not { get; set; }

        public string SearchText { get; set; }

        /// <summary>
        /// Equal when every part of the condition is, so a copied query equals its original and
        /// only a changed condition counts as a change of the query.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as QueryToken;
            return other != null && Equals(ObjectTypeId, other.ObjectTypeId) && Equals(Lbaid, other.Lbaid) &&
                   Equals(ColumnSpecification, other.ColumnSpecification) && Operator == other.Operator &&
                   Relationship == other.Relationship && Not == other.Not && string.Equals(SearchText, other.SearchText, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return (ObjectTypeId?.GetHashCode() ?? 0) ^ (SearchText?.GetHashCode() ?? 0);
        }
    }
}
