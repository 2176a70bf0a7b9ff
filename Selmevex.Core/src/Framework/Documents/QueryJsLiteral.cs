/*
 * Common base for literal nodes; it adds nothing beyond the source position.
 */
namespace Selmevex.Core.Framework.Documents {

    public abstract class QueryJsLiteral: QueryJsAstNode {

        protected QueryJsLiteral( int sourceIndex ): base( sourceIndex ) {
        }

    }

}
