/*
 * A statement node with no children; Accept evaluates nothing and forwards only its SourceIndex to
 * the visitor.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class QueryJsEmptyStatement : QueryJsAstNode
    {
        public QueryJsEmptyStatement(int sourceIndex)
            : base(sourceIndex)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitEmptyStatement(SourceIndex);
        }
    }
}
