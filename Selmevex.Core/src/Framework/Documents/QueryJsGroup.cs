/*
 * Wraps one inner expression: it evaluates that expression first and hands the result, with this
 * node's position, to VisitGroup.
 */
namespace Selmevex.Core.Framework.Documents {

    public class QueryJsGroup: QueryJsAstNode {

        public QueryJsGroup( int sourceIndex, QueryJsAstNode group ): base( sourceIndex ) {
            Group = group;
        }

        public QueryJsAstNode Group { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitGroup( SourceIndex, Group.Accept( visitor ) );
        }

    }

}
