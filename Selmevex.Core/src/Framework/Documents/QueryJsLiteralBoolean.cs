/*
 * Boolean literal node: it carries a fixed true or false value and passes it unchanged, with its
 * position, to VisitBoolean.
 */
namespace Selmevex.Core.Framework.Documents {

    public class QueryJsLiteralBoolean: QueryJsLiteral {

        public QueryJsLiteralBoolean( int sourceIndex, bool value ): base( sourceIndex ) {
            Value = value;
        }

        public bool Value { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitBoolean( SourceIndex, Value );
        }

    }

}
