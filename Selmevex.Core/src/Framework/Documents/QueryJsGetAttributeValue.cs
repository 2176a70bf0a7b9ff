/*
 * Leaf node naming an attribute of a dynamic object type. It has no child nodes, so Accept just
 * forwards its source index, the type id, the attribute id and the IsTopLevel flag to
 * VisitGetAttributeValue. The visitor decides which object is read; the string visitor ignores
 * IsTopLevel.
 */
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    public class QueryJsGetAttributeValue : QueryJsAstNode
    {
        public QueryJsGetAttributeValue(int sourceIndex, DynamicObjectTypeId objectTypeId,
            DynamicAttributeId attributeId,
            bool isTopLevel)
            : base(sourceIndex)
        {
            ObjectTypeId = objectTypeId;
            AttributeId = attributeId;
            IsTopLevel = isTopLevel;
        }

        public DynamicObjectTypeId ObjectTypeId { get; }
        public DynamicAttributeId AttributeId { get; }
        public bool IsTopLevel { get; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitGetAttributeValue(SourceIndex, ObjectTypeId, AttributeId, IsTopLevel);
        }
    }
}
