/*
 * Defines two leaf nodes that read context rather than constants: one forwards a built-in variable
 * name to the visitor, and the other asks the visitor for the generic item object context. Neither
 * node evaluates any children.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class QueryJsBuiltInVariable : QueryJsAstNode
    {
        readonly string variableName;

        public QueryJsBuiltInVariable(int sourceIndex, string variableName)
            : base(sourceIndex)
        {
            this.variableName = variableName;
        }

        public string VariableName { get { return variableName; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitBuiltInVariable(SourceIndex, variableName);
        }
    }

    public class QueryJsGenericItemObjectContext : QueryJsAstNode
    {
        public QueryJsGenericItemObjectContext(int sourceIndex) : base(sourceIndex)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitGenericItemObjectContext(SourceIndex);
        }
    }
}
