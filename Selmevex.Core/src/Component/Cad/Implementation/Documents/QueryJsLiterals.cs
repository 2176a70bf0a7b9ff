/*
 * Defines the leaf nodes of the expression tree that carry constant values: strings, numbers,
 * booleans, null, undefined, arbitrary objects and arrays of literals. Each Accept hands its
 * stored value straight to a matching visitor method and evaluates nothing else, except the array,
 * which visits its elements first.
 */
using System.Linq;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public abstract class QueryJsLiteral : QueryJsAstNode
    {
        protected QueryJsLiteral(int sourceIndex)
            : base(sourceIndex)
        {
        }
    }

    public class QueryJsLiteralString : QueryJsLiteral
    {
        public QueryJsLiteralString(int sourceIndex, string text)
            : base(sourceIndex)
        {
            Text = text;
        }

        public string Text { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitString(SourceIndex, Text);
        }
    }

    public class QueryJsLiteralNumber : QueryJsLiteral
    {
        public QueryJsLiteralNumber(int sourceIndex, double number)
            : base(sourceIndex)
        {
            Number = number;
        }

        public double Number { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitNumber(SourceIndex, Number);
        }
    }

    public class QueryJsLiteralBoolean : QueryJsLiteral
    {
        public QueryJsLiteralBoolean(int sourceIndex, bool value)
            : base(sourceIndex)
        {
            Value = value;
        }

        public bool Value { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitBoolean(SourceIndex, Value);
        }
    }

    public class QueryJsLiteralNull : QueryJsLiteral
    {
        public QueryJsLiteralNull(int sourceIndex)
            : base(sourceIndex)
        {
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitNull(SourceIndex);
        }
    }

    /// <summary>
    /// Unlike the other literals, it passes itself to VisitUndefined, so the visitor can tell which
    /// node produced the value; substring also creates one when its second argument is absent.
    /// </summary>
    public class QueryJsLiteralUndefined : QueryJsLiteral
    {
        public QueryJsLiteralUndefined(int sourceIndex)
            : base(sourceIndex)
        { }


        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitUndefined(SourceIndex, this);
        }
    }

    /// <summary>
    /// Holds any object as is; VisitObject receives it unchanged, including null.
    /// </summary>
    public class QueryJsLiteralObject : QueryJsLiteral
    {
        public QueryJsLiteralObject(int sourceIndex, object value)
            : base(sourceIndex)
        {
            Value = value;
        }

        public object Value { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitObject(SourceIndex, Value);
        }
    }

    public class QueryJsLiteralArray : QueryJsLiteral
    {
        readonly QueryJsLiteral[] value;

        public QueryJsLiteralArray(int sourceIndex, QueryJsLiteral[] value)
            : base(sourceIndex)
        {
            this.value = value;
        }

        public QueryJsLiteral[] Value
        {
            get { return value; }
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // Elements are evaluated in array order into a new array, so the visitor sees values,
            // not nodes, and an empty array yields an empty result; elements can only be literals,
            // including nested arrays.
            return visitor.VisitArray(SourceIndex, value.Select(item => item.Accept(visitor)).ToArray());
        }
    }
}
