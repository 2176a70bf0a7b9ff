/*
 * Represents following an object reference from a subject expression to an object of a fixed type.
 * On Accept the subject is visited first, and its result is passed with the stored type id to
 * VisitFollowObjectReference.
 */
using JetBrains.Annotations;

using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class QueryJsFollowObjectReferenceFunction : QueryJsAstNode
    {
        public QueryJsFollowObjectReferenceFunction(int sourceIndex, [NotNull] QueryJsAstNode subject, [NotNull] DynamicObjectTypeId objectTypeId)
            : base(sourceIndex)
        {
            Subject = subject;
            this.objectTypeId = objectTypeId;
        }

        [NotNull] public QueryJsAstNode Subject { get; private set; }

        [NotNull] public DynamicObjectTypeId ObjectTypeId { get { return objectTypeId; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitFollowObjectReference(SourceIndex, Subject.Accept(visitor), objectTypeId);
        }

        private readonly DynamicObjectTypeId objectTypeId;
    }
}
