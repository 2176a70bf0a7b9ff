/*
 * Numeric literal node: it stores its number as a double, so any numeric literal reaches
 * VisitNumber as a double value.
 */
namespace Selmevex.Core.Framework.Documents {

    public class QueryJsLiteralNumber: QueryJsLiteral {

        public QueryJsLiteralNumber( int sourceIndex, double number ): base( sourceIndex ) {
            Number = number;
        }

        public double Number { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitNumber( SourceIndex, Number );
        }

    }

}
