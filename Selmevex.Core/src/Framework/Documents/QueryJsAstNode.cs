/*
 * Base node of the expression tree: it records a source position, is evaluated by passing a
 * visitor to Accept, and prints itself through QueryJsToStringVisitor.
 */
namespace Selmevex.Core.Framework.Documents {

    public abstract class QueryJsAstNode {
        public abstract object Accept( IQueryJsAstNodeVisitor visitor );

        protected QueryJsAstNode( int sourceIndex ) {
            SourceIndex = sourceIndex;
        }

        public int  SourceIndex { get; }

        public override string ToString() {
            return (string) Accept( new QueryJsToStringVisitor() );
        }

    }

}
