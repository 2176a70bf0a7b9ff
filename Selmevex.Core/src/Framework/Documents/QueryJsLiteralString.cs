/*
 * String literal node: it passes its stored text unchanged, together with its source position, to
 * VisitString.
 */
namespace Selmevex.Core.Framework.Documents {

    public class QueryJsLiteralString: QueryJsLiteral {

        public QueryJsLiteralString( int sourceIndex, string text ): base( sourceIndex ) {
            Text = text;
        }

        public string Text { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitString( SourceIndex, Text );
        }

    }

}
