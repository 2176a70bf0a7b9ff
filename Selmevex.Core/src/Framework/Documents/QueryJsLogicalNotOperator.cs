/*
 * Unary negation node. Accept visits the operand first and gives its result to
 * VisitLogicalNotOperator, so the operand is always evaluated and the visitor only applies the
 * negation. The string visitor prints it as !operand with no added parentheses.
 */
using System;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Environment = System.Environment;

namespace Selmevex.Core.Framework.Documents
{
    public class QueryJsLogicalNotOperator : QueryJsAstNode
    {
        public QueryJsLogicalNotOperator(int sourceIndex, QueryJsAstNode expression)
            : base(sourceIndex)
        {
            Expression = expression;
        }

        public QueryJsAstNode Expression { get; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitLogicalNotOperator(SourceIndex, Expression.Accept(visitor));
        }
    }
}
