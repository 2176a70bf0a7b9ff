/*
 * Undefined literal node: it passes its position and itself to VisitUndefined; substring uses it
 * to fill an omitted second argument.
 */
namespace Selmevex.Core.Framework.Documents {

    public class QueryJsLiteralUndefined: QueryJsLiteral {

        public QueryJsLiteralUndefined( int sourceIndex ): base( sourceIndex ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitUndefined( SourceIndex, this );
        }

    }

}
