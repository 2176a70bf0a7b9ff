/*
 * Null literal node: it holds no value and just reports its source position to VisitNull.
 */
namespace Selmevex.Core.Framework.Documents {

    public class QueryJsLiteralNull: QueryJsLiteral {

        public QueryJsLiteralNull( int sourceIndex ): base( sourceIndex ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitNull( SourceIndex );
        }

    }

}
