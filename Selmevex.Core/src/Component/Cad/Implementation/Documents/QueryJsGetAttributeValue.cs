/*
 * Represents reading one attribute of a dynamic object type. The node has no child nodes, so
 * Accept passes its stored type id, attribute id and top-level flag straight to
 * VisitGetAttributeValue, and the visitor resolves the value from them.
 */
using JetBrains.Annotations;

using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class QueryJsGetAttributeValue : QueryJsAstNode
    {
        public QueryJsGetAttributeValue(int sourceIndex, [NotNull] DynamicObjectTypeId objectTypeId, [NotNull] DynamicAttributeId attributeId, bool isTopLevel)
            : base(sourceIndex)
        {
            ObjectTypeId = objectTypeId;
            AttributeId = attributeId;
            IsTopLevel = isTopLevel;
        }

        [NotNull] public DynamicObjectTypeId ObjectTypeId { get; private set; }
        [NotNull] public DynamicAttributeId AttributeId { get; private set; }
        public bool IsTopLevel { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitGetAttributeValue(SourceIndex, ObjectTypeId, AttributeId, IsTopLevel);
        }
    }
}
