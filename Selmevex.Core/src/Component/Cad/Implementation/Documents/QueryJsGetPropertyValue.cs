/*
 * Represents indexing a subject by a property name, where both are themselves expressions; Accept
 * visits the subject, then the name, and passes both results to VisitGetPropertyValue.
 */
using JetBrains.Annotations;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class QueryJsGetPropertyValue : QueryJsAstNode
    {
        public QueryJsGetPropertyValue(int sourceIndex, [NotNull] QueryJsAstNode subject, [NotNull] QueryJsAstNode propertyName)
            : base(sourceIndex)
        {
            Subject = subject;
            PropertyName = propertyName;
        }

        [NotNull] public QueryJsAstNode Subject { get; private set; }
        [NotNull] public QueryJsAstNode PropertyName { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitGetPropertyValue(SourceIndex, Subject.Accept(visitor), PropertyName.Accept(visitor));
        }
    }
}
