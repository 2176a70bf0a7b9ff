/*
 * Literal node wrapping an object built beforehand, which is passed unevaluated, with its
 * position, to VisitObject.
 */
namespace Selmevex.Core.Framework.Documents {

    public class QueryJsLiteralObject: QueryJsLiteral {

        public QueryJsLiteralObject( int sourceIndex, object value ): base( sourceIndex ) {
            Value = value;
        }

        public object Value { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitObject( SourceIndex, Value );
        }


    }

}
