/*
 * Lower-case function node in the query syntax tree; it holds only a source position and subject,
 * leaving the conversion itself to a visitor.
 */
using System;
namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class QueryJsToLowerCaseFunction : QueryJsFunction
    {
        public QueryJsToLowerCaseFunction(Int32 sourceIndex, QueryJsAstNode subject) : base(sourceIndex, subject)
        {
        }
        protected override Object OnAccept(IQueryJsAstNodeVisitor visitor, Object evaluatedSubject)
        {
            // No conversion happens here; whatever the visitor returns becomes this node's result.
            return visitor.VisitToLowerCase(this.SourceIndex, evaluatedSubject);
        }
    }
}
