/*
 * Wraps a single inner expression; Accept evaluates the inner node first and gives VisitGroup its
 * resulting value, not the node itself.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class QueryJsGroup : QueryJsAstNode
    {
        readonly QueryJsAstNode group;

        public QueryJsGroup(int sourceIndex, QueryJsAstNode group)
            : base(sourceIndex)
        {
            this.group = group;
        }

        public QueryJsAstNode Group
        {
            get { return group; }
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitGroup(SourceIndex, group.Accept(visitor));
        }
    }
}
