/*
 * Holds just a name and its source offset. Accept forwards both to VisitBuiltInVariable, so what
 * the name means is left entirely to the visitor. The string visitor echoes the name back
 * unchanged.
 */
using System;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// For built-in constants such as Infinity and Math.PI;
    /// </summary>
    public class QueryJsBuiltInVariable : QueryJsAstNode
    {
        public QueryJsBuiltInVariable(int sourceIndex, string variableName) : base(sourceIndex)
        {
            VariableName = variableName;
        }

        public string VariableName { get; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitBuiltInVariable(SourceIndex, VariableName);
        }
    }
}
