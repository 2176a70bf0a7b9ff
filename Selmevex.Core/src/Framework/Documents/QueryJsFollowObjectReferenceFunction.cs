/*
 * Pairs a subject expression with a DynamicObjectTypeId. Accept visits Subject first and hands its
 * result and the type id to VisitFollowObjectReference, which decides what following means. The
 * string visitor prints the subject followed by .get, the type's DebugName and ().
 */
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    public class QueryJsFollowObjectReferenceFunction : QueryJsAstNode
    {
        public QueryJsFollowObjectReferenceFunction(int sourceIndex, QueryJsAstNode subject,
            DynamicObjectTypeId objectTypeId)
            : base(sourceIndex)
        {
            Subject = subject;
            ObjectTypeId = objectTypeId;
        }

        public QueryJsAstNode Subject { get; }
        public DynamicObjectTypeId ObjectTypeId { get; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitFollowObjectReference(SourceIndex, Subject.Accept(visitor), ObjectTypeId);
        }
    }
}
