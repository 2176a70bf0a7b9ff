/*
 * Defines the call-like nodes of the query expression tree, from string methods and array
 * callbacks to image, table and object lookups. Each node holds its operand subtrees and, in
 * Accept, evaluates them through the same visitor, then hands the results to one visitor method
 * along with SourceIndex. Subclasses of QueryJsFunction share a null check on the evaluated
 * subject that runs before any argument is touched, while the other nodes pass on whatever their
 * subject yields. Callback and replacement bodies travel as delegates, so the visitor controls
 * whether and how often they run, and their parameterNames are passed beside them.
 */
using System.Collections.Generic;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// Accept evaluates Subject first and throws if it yields null, so OnAccept in each subclass
    /// always receives a non-null subject and evaluates its own arguments only after that.
    /// </summary>
    public abstract class QueryJsFunction : QueryJsAstNode
    {
        public QueryJsAstNode Subject { get; private set; }

        /// <summary>
        /// Called only from Accept after the null check; evaluatedSubject is the value already
        /// computed, so implementations need not visit Subject again.
        /// </summary>
        protected abstract object OnAccept(IQueryJsAstNodeVisitor visitor, object evaluatedSubject);

        protected QueryJsFunction(int sourceIndex, QueryJsAstNode subject)
            : base(sourceIndex)
        {
            Subject = subject;
        }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // The subject is evaluated before any argument, so a null subject means no argument
            // node is ever visited.
            var evaluatedSubject = Subject.Accept(visitor);

            if (evaluatedSubject == null)
            {
                // The exception carries the subject's SourceIndex rather than the call's, so the
                // reported position is that of the expression that produced null.
                throw new QueryJsException(Subject.SourceIndex, "Error:  null value at " + Subject.SourceIndex);
            }

            return OnAccept(visitor, evaluatedSubject);
        }
    }

    /// <summary>
    /// A call with exactly one argument, applied to a subject that must not evaluate to null.
    /// </summary>
    public class QueryJsExecFunction : QueryJsFunction
    {
        readonly QueryJsAstNode arg;

        public QueryJsExecFunction(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode arg)
            : base(sourceIndex, subject)
        {
            this.arg = arg;
        }

        public QueryJsAstNode Arg
        {
            get { return arg; }
        }

        protected override object OnAccept(IQueryJsAstNodeVisitor visitor, object evaluatedSubject)
        {
            // The argument is evaluated eagerly, after the subject, and both values go to
            // VisitExec.
            return visitor.VisitExec(SourceIndex, evaluatedSubject, arg.Accept(visitor));
        }
    }

    public class QueryJsSubstringFunction : QueryJsFunction
    {
        /// <summary>
        /// args must hold at least one node; a second one is optional, and any nodes beyond two are
        /// ignored.
        /// </summary>
        public QueryJsSubstringFunction(int sourceIndex, QueryJsAstNode subject, List<QueryJsAstNode> args)
            : base(sourceIndex, subject)
        {
            Arg0 = args[0];
            // With a one-element args list, Arg1 becomes an undefined literal at the call's own
            // SourceIndex, so VisitSubstring always receives two evaluated arguments, the second
            // being whatever the visitor returns for undefined.
            Arg1 = args.Count == 1 ? new QueryJsLiteralUndefined(sourceIndex) : args[1];
        }

        public QueryJsAstNode Arg0 { get; private set; }

        public QueryJsAstNode Arg1 { get; private set; }

        protected override object OnAccept(IQueryJsAstNodeVisitor visitor, object evaluatedSubject)
        {
            // Evaluation order is subject, then Arg0, then Arg1.
            return visitor.VisitSubstring(SourceIndex, evaluatedSubject, Arg0.Accept(visitor), Arg1.Accept(visitor));
        }
    }

    public class QueryJsConcatFunction : QueryJsFunction
    {
        /// <summary>
        /// Only the first element of args is kept, so extra arguments are dropped; args must hold
        /// at least one node.
        /// </summary>
        public QueryJsConcatFunction(int sourceIndex, QueryJsAstNode subject, List<QueryJsAstNode> args)
            : base(sourceIndex, subject)
        {
            Arg0 = args[0];
        }

        public QueryJsAstNode Arg0 { get; private set; }

        protected override object OnAccept(IQueryJsAstNodeVisitor visitor, object evaluatedSubject)
        {
            return visitor.VisitConcat(SourceIndex, evaluatedSubject, Arg0.Accept(visitor));
        }
    }

    public class QueryJsReplaceFunction : QueryJsFunction
    {
        readonly QueryJsAstNode arg0;
        readonly QueryJsAstNode arg1;
        /// <summary>
        /// Names handed to the visitor together with the deferred replacement; this node does not
        /// read them itself.
        /// </summary>
        readonly string[] parameterNames;

        public QueryJsReplaceFunction(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode arg0, QueryJsAstNode arg1, string[] parameterNames)
            : base(sourceIndex, subject)
        {
            this.parameterNames = parameterNames;

            this.arg0 = arg0;
            this.arg1 = arg1;
        }

        public QueryJsAstNode Arg0 { get { return arg0; } }

        public QueryJsAstNode Arg1 { get { return arg1; } }

        public string[] ParameterNames { get { return parameterNames; } }

        protected override object OnAccept(IQueryJsAstNodeVisitor visitor, object evaluatedSubject)
        {
            // The pattern arg0 is evaluated eagerly, but arg1 is passed as a delegate, so it is
            // evaluated only when and as many times as VisitReplace invokes it, and not at all if
            // it never does.
            return visitor.VisitReplace(SourceIndex, evaluatedSubject, arg0.Accept(visitor), () => arg1.Accept(visitor), parameterNames);
        }
    }

    public class QueryJsIncludesFunction : QueryJsFunction
    {
        readonly QueryJsAstNode searchString;
        readonly QueryJsAstNode position;

        public QueryJsIncludesFunction(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode searchString, QueryJsAstNode position)
            : base(sourceIndex, subject)
        {
            this.searchString = searchString;
            this.position = position;
        }

        public QueryJsAstNode SearchString { get { return searchString; } }

        public QueryJsAstNode Position { get { return position; } }

        protected override object OnAccept(IQueryJsAstNodeVisitor visitor, object evaluatedSubject)
        {
            // searchString is evaluated before position, both eagerly; position must be a node and
            // not null, because Accept is called on it directly.
            return visitor.VisitIncludes(SourceIndex, evaluatedSubject, searchString.Accept(visitor), position.Accept(visitor));
        }
    }

    /// <summary>
    /// Derives from QueryJsAstNode directly rather than QueryJsFunction, so a null subject value is
    /// not rejected here and reaches VisitGetImage as null.
    /// </summary>
    public class QueryJsGetImageFunction : QueryJsAstNode
    {
        public QueryJsGetImageFunction(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode width, QueryJsAstNode height, QueryJsAstNode backgroundRed, QueryJsAstNode backgroundGreen, QueryJsAstNode backgroundBlue)
            : base(sourceIndex)
        {
            Subject = subject;
            Width = width;
            Height = height;
            BackgroundRed = backgroundRed;
            BackgroundGreen = backgroundGreen;
            BackgroundBlue = backgroundBlue;
        }

        public QueryJsAstNode Subject { get; private set; }

        public QueryJsAstNode Width { get; private set; }

        public QueryJsAstNode Height { get; private set; }

        public QueryJsAstNode BackgroundRed { get; private set; }

        public QueryJsAstNode BackgroundGreen { get; private set; }

        public QueryJsAstNode BackgroundBlue { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // All six operands are evaluated eagerly, left to right: subject, width, height, then
            // red, green and blue.
            return visitor.VisitGetImage(SourceIndex, Subject.Accept(visitor), Width.Accept(visitor), Height.Accept(visitor), BackgroundRed.Accept(visitor), BackgroundGreen.Accept(visitor), BackgroundBlue.Accept(visitor));
        }
    }

    /// <summary>
    /// Like the image node, it has no null check on the subject value; whatever the subject yields
    /// goes straight to the visitor.
    /// </summary>
    public class QueryJsGetAnnotationImageFunction : QueryJsAstNode
    {
        public QueryJsGetAnnotationImageFunction(int sourceIndex, QueryJsAstNode subject)
            : base(sourceIndex)
        {
            Subject = subject;
        }

        public QueryJsAstNode Subject { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitGetAnnotationImage(SourceIndex, Subject.Accept(visitor));
        }
    }

    public class QueryJsTreeToTableFunction : QueryJsAstNode
    {
        public QueryJsTreeToTableFunction(int sourceIndex, QueryJsAstNode subject)
            : base(sourceIndex)
        {
            Subject = subject;
        }

        public QueryJsAstNode Subject { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // The subject is the only operand, and its value is passed on unchecked.
            return visitor.VisitTreeToTable(SourceIndex, Subject.Accept(visitor));
        }
    }

    public class QueryJsGrayScaleFunction : QueryJsAstNode
    {
        public QueryJsGrayScaleFunction(int sourceIndex, QueryJsAstNode subject)
           : base(sourceIndex)
        {
            Subject = subject;
        }

        public QueryJsAstNode Subject { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitGrayScale(SourceIndex, Subject.Accept(visitor));
        }

    }

    public class QueryJsResizeFunction : QueryJsAstNode
    {
        public QueryJsResizeFunction(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode width, QueryJsAstNode height)
            : base(sourceIndex)
        {
            Subject = subject;
            Width = width;
            Height = height;
        }

        public QueryJsAstNode Subject { get; private set; }

        public QueryJsAstNode Width { get; private set; }

        public QueryJsAstNode Height { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // Evaluation order is subject, width, height, and none of the values is checked before
            // the visitor sees them.
            return visitor.VisitResize(SourceIndex, Subject.Accept(visitor), Width.Accept(visitor), Height.Accept(visitor));
        }
    }

    public class QueryJsThrowFunction : QueryJsAstNode
    {
        readonly QueryJsAstNode message;

        public QueryJsThrowFunction(int sourceIndex, QueryJsAstNode message)
            : base(sourceIndex)
        {
            this.message = message;
        }

        public QueryJsAstNode Message { get { return message; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // The message is evaluated first and only its value is passed on; this node raises
            // nothing itself, leaving that to VisitThrow.
            return visitor.VisitThrow(SourceIndex, message.Accept(visitor));
        }
    }

    public class QueryJsGetAttributeNamesFunction : QueryJsAstNode
    {
        /// <summary>
        /// Has no child nodes: the object type is fixed when the node is built, so Accept evaluates
        /// nothing and only forwards ObjectTypeId.
        /// </summary>
        public QueryJsGetAttributeNamesFunction(int sourceIndex, DynamicObjectTypeId objectTypeId)
            : base(sourceIndex)
        {
            ObjectTypeId = objectTypeId;
        }

        public DynamicObjectTypeId ObjectTypeId { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitGetAttributeNames(SourceIndex, ObjectTypeId);
        }
    }

    public class QueryJsGetDynamicObjectsFunction : QueryJsAstNode
    {
        readonly QueryJsAstNode subject;

        public QueryJsGetDynamicObjectsFunction(int sourceIndex, DynamicObjectTypeId objectTypeId, QueryJsAstNode subject)
            : base(sourceIndex)
        {
            ObjectTypeId = objectTypeId;
            this.subject = subject;
        }

        public DynamicObjectTypeId ObjectTypeId { get; private set; }

        public QueryJsAstNode Subject { get { return subject; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // The subject is optional: when the node was built with a null subject, the ?. skips
            // evaluation and VisitGetDynamicObjects receives null as the subject value.
            return visitor.VisitGetDynamicObjects(SourceIndex, subject?.Accept(visitor), ObjectTypeId);
        }
    }

    public class QueryJsMapFunction : QueryJsAstNode
    {
        readonly QueryJsAstNode subject;
        readonly QueryJsAstNode function;
        readonly string[] parameterNames;

        public QueryJsMapFunction(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode function, string[] parameterNames)
            : base(sourceIndex)
        {
            this.subject = subject;
            this.function = function;
            this.parameterNames = parameterNames;
        }

        public QueryJsAstNode Subject { get { return subject; } }

        public QueryJsAstNode Function { get { return function; } }

        public string[] ParameterNames { get { return parameterNames; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // The subject is evaluated once, up front, while the callback body is deferred as a
            // delegate; parameterNames goes to the visitor with it, so the visitor can run the
            // body as often as it needs.
            return visitor.VisitMap(SourceIndex, parameterNames, subject.Accept(visitor), () => function.Accept(visitor));
        }
    }

    public class QueryJsSortFunction : QueryJsAstNode
    {
        readonly QueryJsAstNode subject;
        readonly QueryJsAstNode compareFunction;
        readonly string[] parameterNames;

        public QueryJsSortFunction(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode compareFunction, string[] parameterNames)
            : base(sourceIndex)
        {
            this.subject = subject;
            this.compareFunction = compareFunction;
            this.parameterNames = parameterNames;
        }

        public QueryJsAstNode Subject { get { return subject; } }

        public QueryJsAstNode CompareFunction { get { return compareFunction; } }

        public string[] ParameterNames { get { return parameterNames; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // Same shape as map: compareFunction is evaluated only when VisitSort calls the
            // delegate.
            return visitor.VisitSort(SourceIndex, parameterNames, subject.Accept(visitor), () => compareFunction.Accept(visitor));
        }
    }

    public class QueryJsReverseFunction : QueryJsAstNode
    {
        readonly QueryJsAstNode subject;

        public QueryJsReverseFunction(int sourceIndex, QueryJsAstNode subject)
            : base(sourceIndex)
        {
            this.subject = subject;
        }

        public QueryJsAstNode Subject { get { return subject; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // A single operand evaluated eagerly, with no null check.
            return visitor.VisitReverse(SourceIndex, subject.Accept(visitor));
        }
    }

    public class QueryJsFindIndexFunction : QueryJsAstNode
    {
        readonly QueryJsAstNode subject;
        readonly QueryJsAstNode function;
        readonly string[] parameterNames;

        public QueryJsFindIndexFunction(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode function, string[] parameterNames)
            : base(sourceIndex)
        {
            this.subject = subject;
            this.function = function;
            this.parameterNames = parameterNames;
        }

        public QueryJsAstNode Subject { get { return subject; } }

        public QueryJsAstNode Function { get { return function; } }

        public string[] ParameterNames { get { return parameterNames; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // Only the subject is evaluated here; the predicate runs only through the delegate
            // that VisitFindIndex invokes.
            return visitor.VisitFindIndex(SourceIndex, parameterNames, subject.Accept(visitor), () => function.Accept(visitor));
        }
    }

    public class QueryJsGetRowsFunction : QueryJsAstNode
    {
        readonly QueryJsAstNode subject;

        public QueryJsGetRowsFunction(int sourceIndex, QueryJsAstNode subject)
            : base(sourceIndex)
        {
            this.subject = subject;
        }

        public QueryJsAstNode Subject { get { return subject; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // The subject value is passed on unchecked.
            return visitor.VisitGetRows(SourceIndex, subject.Accept(visitor));
        }
    }

    public class QueryJsFilterFunction : QueryJsAstNode
    {
        readonly QueryJsAstNode subject;
        readonly QueryJsAstNode function;
        readonly string[] parameterNames;

        public QueryJsFilterFunction(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode function, string[] parameterNames)
            : base(sourceIndex)
        {
            this.subject = subject;
            this.function = function;
            this.parameterNames = parameterNames;
        }

        public QueryJsAstNode Subject { get { return subject; } }

        public QueryJsAstNode Function { get { return function; } }

        public string[] ParameterNames { get { return parameterNames; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // The subject is evaluated eagerly and the predicate is deferred, as with map and
            // findIndex.
            return visitor.VisitFilter(SourceIndex, parameterNames, subject.Accept(visitor), () => function.Accept(visitor));
        }
    }

    public class QueryJsReduceFunction : QueryJsAstNode
    {
        readonly QueryJsAstNode subject;
        readonly QueryJsAstNode function;
        readonly string[] parameterNames;
        readonly QueryJsAstNode initialValue;

        public QueryJsReduceFunction(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode function, string[] parameterNames, QueryJsAstNode initialValue)
            : base(sourceIndex)
        {
            this.subject = subject;
            this.function = function;
            this.parameterNames = parameterNames;
            this.initialValue = initialValue;
        }

        public QueryJsAstNode Subject { get { return subject; } }

        public QueryJsAstNode Function { get { return function; } }

        public string[] ParameterNames { get { return parameterNames; } }

        public QueryJsAstNode InitialValue { get { return initialValue; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // Evaluation order is subject, then initialValue, both once and eagerly; only the
            // reducer body is deferred. initialValue must be a non-null node, because Accept is
            // called on it directly.
            return visitor.VisitReduce(SourceIndex, parameterNames, subject.Accept(visitor), initialValue.Accept(visitor), () => function.Accept(visitor));
        }
    }

    /// <summary>
    /// Stores only a name; what the name resolves to is decided by VisitVariable each time the node
    /// is evaluated.
    /// </summary>
    public class QueryJsVariable : QueryJsAstNode
    {
        readonly string name;

        public QueryJsVariable(int sourceIndex, string name)
            : base(sourceIndex)
        {
            this.name = name;
        }

        public string Name { get { return name; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitVariable(SourceIndex, name);
        }
    }

    /// <summary>
    /// Distinct from the base class's ToString override: this node is evaluated through
    /// VisitToString, whereas ToString renders the tree with QueryJsToStringVisitor.
    /// </summary>
    public class QueryJsToStringFunction : QueryJsAstNode
    {
        readonly QueryJsAstNode subject;

        public QueryJsToStringFunction(int sourceIndex, QueryJsAstNode subject)
            : base(sourceIndex)
        {
            this.subject = subject;
        }

        public QueryJsAstNode Subject { get { return subject; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitToString(SourceIndex, subject.Accept(visitor));
        }
    }

    public class QueryJsToFixedFunction : QueryJsAstNode
    {
        readonly QueryJsAstNode subject;
        readonly QueryJsAstNode fractionDigits;

        public QueryJsToFixedFunction(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode fractionDigits)
            : base(sourceIndex)
        {
            this.subject = subject;
            this.fractionDigits = fractionDigits;
        }

        public QueryJsAstNode Subject { get { return subject; } }

        public QueryJsAstNode FractionDigits { get { return fractionDigits; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // The subject is evaluated before fractionDigits, both eagerly; the formatting itself
            // is done by VisitToFixed.
            return visitor.VisitToFixed(SourceIndex, subject.Accept(visitor), fractionDigits.Accept(visitor));
        }
    }
}
