// ReSharper disable once CheckNamespace
namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// Shared base for two-operand nodes; it only stores the operands, and each subclass decides
    /// the evaluation order and whether an operand may be null or deferred.
    /// </summary>
    public abstract class QueryJsSimpleOperator : QueryJsAstNode
    {
        protected QueryJsSimpleOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex)
        {
            Lhs = lhs;
            Rhs = rhs;
        }

        public QueryJsAstNode Lhs { get; private set; }

        public QueryJsAstNode Rhs { get; private set; }
    }

    public class QueryJsMultiplicationOperator : QueryJsSimpleOperator
    {
        public QueryJsMultiplicationOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // Both operands are evaluated eagerly, left before right, as in every
            // QueryJsSimpleOperator subclass here other than logical and and or.
            return visitor.VisitMultiply(SourceIndex, Lhs.Accept(visitor), Rhs.Accept(visitor));
        }
    }

    public class QueryJsPlusOperator : QueryJsSimpleOperator
    {
        public QueryJsPlusOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // Lhs may be null: the ?. then skips it and VisitPlus receives null as the left value,
            // while Rhs is always evaluated.
            return visitor.VisitPlus(SourceIndex, Lhs?.Accept(visitor), Rhs.Accept(visitor));
        }
    }

    public class QueryJsSubtractionOperator : QueryJsSimpleOperator
    {
        public QueryJsSubtractionOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // As with plus, a missing Lhs reaches VisitSubtract as a null left value.
            return visitor.VisitSubtract(SourceIndex, Lhs?.Accept(visitor), Rhs.Accept(visitor));
        }
    }

    public class QueryJsDivisionOperator : QueryJsSimpleOperator
    {
        public QueryJsDivisionOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // Unlike plus and minus, both operands are required here; this node never looks at the
            // divisor's value and hands it to VisitDivide as evaluated.
            return visitor.VisitDivide(SourceIndex, Lhs.Accept(visitor), Rhs.Accept(visitor));
        }
    }

    public class QueryJsEqualsOperator : QueryJsSimpleOperator
    {
        public QueryJsEqualsOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // The loose and strict equality nodes differ only in which visitor method they call;
            // this node performs no comparison itself.
            return visitor.VisitEquals(SourceIndex, Lhs.Accept(visitor), Rhs.Accept(visitor));
        }
    }
    
    public class QueryJsStrictEqualsOperator : QueryJsSimpleOperator
    {
        public QueryJsStrictEqualsOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitStrictEquals(SourceIndex, Lhs.Accept(visitor), Rhs.Accept(visitor));
        }
    }

    public class QueryJsNotEqualsOperator : QueryJsSimpleOperator
    {
        public QueryJsNotEqualsOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // The values are handed over in source order; the inequality rules are the visitor's.
            return visitor.VisitNotEquals(SourceIndex, Lhs.Accept(visitor), Rhs.Accept(visitor));
        }
    }
    
    public class QueryJsStrictNotEqualsOperator : QueryJsSimpleOperator
    {
        public QueryJsStrictNotEqualsOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitStrictNotEquals(SourceIndex, Lhs.Accept(visitor), Rhs.Accept(visitor));
        }
    }

    public class QueryJsLessThanOperator : QueryJsSimpleOperator
    {
        public QueryJsLessThanOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // No comparison happens here: the left value always arrives first and the right
            // second, so swapping operands in the tree flips the test.
            return visitor.VisitLessThan(SourceIndex, Lhs.Accept(visitor), Rhs.Accept(visitor));
        }
    }

    public class QueryJsGreaterThanOperator : QueryJsSimpleOperator
    {
        public QueryJsGreaterThanOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitGreaterThan(SourceIndex, Lhs.Accept(visitor), Rhs.Accept(visitor));
        }
    }

    public class QueryJsGreaterThanOrEqualOperator : QueryJsSimpleOperator
    {
        public QueryJsGreaterThanOrEqualOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitGreaterThanOrEqual(SourceIndex, Lhs.Accept(visitor), Rhs.Accept(visitor));
        }
    }

    public class QueryJsLessThanOrEqualOperator : QueryJsSimpleOperator
    {
        public QueryJsLessThanOrEqualOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitLessThanOrEqual(SourceIndex, Lhs.Accept(visitor), Rhs.Accept(visitor));
        }
    }

    public class QueryJsLogicalAndOperator : QueryJsSimpleOperator
    {
        public QueryJsLogicalAndOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // Rhs is passed as a delegate so VisitLogicalAnd can skip evaluating it, which allows
            // short-circuit evaluation; Lhs is always evaluated first.
            return visitor.VisitLogicalAnd(SourceIndex, Lhs.Accept(visitor), () => Rhs.Accept(visitor));
        }
    }

    public class QueryJsLogicalOrOperator : QueryJsSimpleOperator
    {
        public QueryJsLogicalOrOperator(int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs)
            : base(sourceIndex, lhs, rhs)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // The same deferral as and: the right side runs only if VisitLogicalOr calls the
            // delegate.
            return visitor.VisitLogicalOr(SourceIndex, Lhs.Accept(visitor), () => Rhs.Accept(visitor));
        }
    }

    /// <summary>
    /// A three-operand node, so it derives from QueryJsAstNode directly instead of using the
    /// Lhs/Rhs base.
    /// </summary>
    public class QueryJsConditionalOperator : QueryJsAstNode
    {
        readonly QueryJsAstNode condition;
        readonly QueryJsAstNode assignmentExpressionTrue;
        readonly QueryJsAstNode assignmentExpressionFalse;

        public QueryJsConditionalOperator(int sourceIndex, QueryJsAstNode condition, QueryJsAstNode assignmentExpressionTrue, QueryJsAstNode assignmentExpressionFalse)
            : base(sourceIndex)
        {
            this.condition = condition;
            this.assignmentExpressionTrue = assignmentExpressionTrue;
            this.assignmentExpressionFalse = assignmentExpressionFalse;
        }

        public QueryJsAstNode Condition { get { return condition; } }

        public QueryJsAstNode AssignmentExpressionTrue { get { return assignmentExpressionTrue; } }

        public QueryJsAstNode AssignmentExpressionFalse { get { return assignmentExpressionFalse; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // Only the condition is evaluated up front; each branch is a delegate, so the visitor
            // can run just the one it selects, and this node itself is passed along too.
            return visitor.VisitConditionalOperator(SourceIndex, condition.Accept(visitor), () => assignmentExpressionTrue.Accept(visitor), () => assignmentExpressionFalse.Accept(visitor), this);
        }
    }

    public class QueryJsLogicalNotOperator : QueryJsAstNode
    {
        readonly QueryJsAstNode expression;

        public QueryJsLogicalNotOperator(int sourceIndex, QueryJsAstNode expression)
            : base(sourceIndex)
        {
            this.expression = expression;
        }

        public QueryJsAstNode Expression { get { return expression; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // The operand is evaluated eagerly, and the negation rules are left to
            // VisitLogicalNotOperator.
            return visitor.VisitLogicalNotOperator(SourceIndex, expression.Accept(visitor));
        }
    }
}
