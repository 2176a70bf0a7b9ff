/*
 * Base node of an expression tree; Accept hands each node to an IQueryJsAstNodeVisitor and returns
 * the visitor's result.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public abstract class QueryJsAstNode
    {
        public abstract object Accept(IQueryJsAstNodeVisitor visitor);

        protected QueryJsAstNode(int sourceIndex)
        {
            SourceIndex = sourceIndex;
        }

        public int SourceIndex { get; private set; }

        /// <summary>
        /// Text comes from QueryJsToStringVisitor, whose result is cast to string.
        /// </summary>
        public override string ToString()
        {
            return (string) Accept(new QueryJsToStringVisitor());
        }
    }
}
