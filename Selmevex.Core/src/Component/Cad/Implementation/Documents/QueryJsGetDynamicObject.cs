/*
 * Represents a reference to a dynamic object of a given type, with a top flag the visitor receives
 * as is; the node has no children, so Accept just forwards both to VisitGetDynamicObject.
 */
using JetBrains.Annotations;

using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class QueryJsGetDynamicObject : QueryJsAstNode
    {
        public QueryJsGetDynamicObject(int sourceIndex, [NotNull] DynamicObjectTypeId objectTypeId, bool isTop)
            : base(sourceIndex)
        {
            ObjectTypeId = objectTypeId;
            IsTop = isTop;
        }

        [NotNull] public DynamicObjectTypeId ObjectTypeId { get; private set; }
        public bool IsTop { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitGetDynamicObject(SourceIndex, ObjectTypeId, IsTop);
        }
    }
}
