using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// This is used for *.attribute after an item() that only applies when there's no following type name.
    /// So item(Part).name will resolve Part as a type and create a GetAttributeValue node, whereas item.name
    /// will create a QueryJsGenericItemObjectContext.
    /// </summary>
    public class QueryJsGenericItemObjectContext : QueryJsAstNode
    {
        public QueryJsGenericItemObjectContext(int sourceIndex) : base(sourceIndex)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // Only the source position reaches the visitor, so any meaning must come from the
            // visitor's own context.
            return visitor.VisitGenericItemObjectContext(SourceIndex);
        }
    }
}
