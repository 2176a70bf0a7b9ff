/*
 * Array literal node: it evaluates its element literals in order and passes the resulting object
 * array to VisitArray, so an empty array yields an empty result.
 */
using System.Linq;

namespace Selmevex.Core.Framework.Documents {
    public class QueryJsLiteralArray: QueryJsLiteral {

        public QueryJsLiteralArray( int sourceIndex, QueryJsLiteral[] value ): base( sourceIndex ) {
            Value = value;
        }

        public QueryJsLiteral[] Value { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitArray( SourceIndex, Value.Select( item => item.Accept( visitor ) ).ToArray() );
        }

    }

}
