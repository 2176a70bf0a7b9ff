/*
 * Node for an empty statement: it has no children and hands only its source position to
 * VisitEmptyStatement.
 */
namespace Selmevex.Core.Framework.Documents {

    public class QueryJsEmptyStatement: QueryJsAstNode {

        public QueryJsEmptyStatement( int sourceIndex ): base( sourceIndex ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitEmptyStatement( SourceIndex );
        }

    }

}
