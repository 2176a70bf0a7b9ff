/*
 * Leaf node that refers to a dynamic object by its type. Accept forwards the type id and the IsTop
 * flag to VisitGetDynamicObject. The string visitor shows the flag as a "top" prefix on the type's
 * DebugName.
 */
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    public class QueryJsGetDynamicObject : QueryJsAstNode
    {
        public QueryJsGetDynamicObject(int sourceIndex, DynamicObjectTypeId objectTypeId, bool isTop)
            : base(sourceIndex)
        {
            ObjectTypeId = objectTypeId;
            IsTop = isTop;
        }

        public DynamicObjectTypeId ObjectTypeId { get; }
        public bool IsTop { get; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitGetDynamicObject(SourceIndex, ObjectTypeId, IsTop);
        }
    }
}
