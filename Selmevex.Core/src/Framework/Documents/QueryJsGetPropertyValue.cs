/*
 * Property access whose subject and name are both expressions. Accept visits Subject and then
 * PropertyName, in that order, and passes both results to VisitGetPropertyValue. As a result, a
 * computed name such as obj[a + b] is evaluated before the lookup.
 */
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    public class QueryJsGetPropertyValue : QueryJsAstNode
    {
        public QueryJsGetPropertyValue(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode propertyName) : base(
            sourceIndex)
        {
            Subject = subject;
            PropertyName = propertyName;
        }

        public QueryJsAstNode Subject { get; }
        public QueryJsAstNode PropertyName { get; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitGetPropertyValue(SourceIndex, Subject.Accept(visitor), PropertyName.Accept(visitor));
        }
    }
}
