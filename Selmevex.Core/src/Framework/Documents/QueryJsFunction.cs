/*
 * Defines the expression-tree nodes for calls, built-in functions, arithmetic, comparison and
 * logical operators, variables and the conditional operator, each evaluated by passing its child
 * results to one matching IQueryJsAstNodeVisitor method. Nodes deriving from QueryJsFunction first
 * evaluate their Subject and stop with a QueryJsException if it is null, and only then evaluate
 * their arguments. The other nodes derive from QueryJsAstNode directly and skip that check.
 * Children are evaluated in the order they appear in each Visit call, because C# evaluates
 * arguments left to right. Where a callback, right operand or branch must not run up front, the
 * node passes a lambda instead of a value, sometimes with parameter names, so the visitor decides
 * when and how often it runs.
 */
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Documents {

    /// <summary>
    /// Base for calls made on a subject value: Accept evaluates Subject, rejects a null result, and
    /// only then lets the subclass evaluate its arguments and pick the visitor method in OnAccept.
    /// </summary>
    public abstract class QueryJsFunction: QueryJsAstNode {
        /// <summary>
        /// Receives the subject already evaluated and known to be non-null; implementations
        /// evaluate their own argument nodes and call the matching visitor method.
        /// </summary>
        protected abstract object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject );

        protected QueryJsFunction( int sourceIndex, QueryJsAstNode subject ): base( sourceIndex ) {
            Subject = subject;
        }

        public QueryJsAstNode Subject { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // The subject is evaluated before any argument, so no argument is evaluated when the
            // subject turns out to be null.
            object evaluatedSubject = Subject.Accept( visitor );
            // The exception points at the subject's position rather than the call's; a subject at
            // index 14 gives the message "Error:  null value at 14".
            if ( evaluatedSubject == null ) {
                throw new QueryJsException( Subject.SourceIndex, "Error:  null value at " + Subject.SourceIndex );
            }
            return OnAccept( visitor, evaluatedSubject );
        }

    }



    /// <summary>
    /// Its argument is a separate node rather than an entry in an argument list; evaluation runs
    /// subject, then Arg, then VisitExec.
    /// </summary>
    public class QueryJsExecFunction: QueryJsFunction {

        public QueryJsExecFunction( int sourceIndex, QueryJsAstNode subject, QueryJsAstNode arg ): base( sourceIndex, subject ) {
            Arg = arg;
        }

        public QueryJsAstNode Arg { get; }

        protected override object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject ) {
            return visitor.VisitExec( SourceIndex, evaluatedSubject, Arg.Accept( visitor ) );
        }

    }


    public class QueryJsSubstringFunction: QueryJsFunction {

        /// <summary>
        /// args must hold at least one node, since an empty list makes args[0] throw; entries after
        /// the second are not stored.
        /// </summary>
        public QueryJsSubstringFunction( int sourceIndex, QueryJsAstNode subject, List<QueryJsAstNode> args ): base( sourceIndex, subject ) {
            Arg0 = args[0];
            // With a single argument the second is filled by an undefined literal at the call's
            // own position; for example one argument node for 2 gives Arg0 = 2 and Arg1 =
            // undefined, so VisitSubstring still receives two values.
            Arg1 = args.Count == 1 ? new QueryJsLiteralUndefined( sourceIndex ) : args[1];
        }

        public QueryJsAstNode Arg0 { get; }
        public QueryJsAstNode Arg1 { get; }

        protected override object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject ) {
            // Evaluation order is subject (in Accept), then Arg0, then Arg1.
            return visitor.VisitSubstring( SourceIndex, evaluatedSubject, Arg0.Accept( visitor ), Arg1.Accept( visitor ) );
        }

    }


    /// <summary>
    /// Takes no arguments: once the subject passes the null check, its value alone goes to the
    /// visitor; the lowercase and trim nodes below have the same shape.
    /// </summary>
    public class QueryJsToUpperCaseFunction: QueryJsFunction {

        public QueryJsToUpperCaseFunction( int sourceIndex, QueryJsAstNode subject ): base( sourceIndex, subject ) {
        }

        protected override object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject ) {
            return visitor.VisitToUpperCase( SourceIndex, evaluatedSubject );
        }

    }


    public class QueryJsToLowerCaseFunction: QueryJsFunction {

        public QueryJsToLowerCaseFunction( int sourceIndex, QueryJsAstNode subject ): base( sourceIndex, subject ) {
        }

        protected override object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject ) {
            return visitor.VisitToLowerCase( SourceIndex, evaluatedSubject );
        }

    }


    public class QueryJsTrimFunction: QueryJsFunction {

        public QueryJsTrimFunction( int sourceIndex, QueryJsAstNode subject ): base( sourceIndex, subject ) {
        }

        protected override object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject ) {
            return visitor.VisitTrim( SourceIndex, evaluatedSubject );
        }

    }


    public class QueryJsContainsFunction: QueryJsFunction {

        /// <summary>
        /// Only args[0] is stored, and an empty list throws on that index; the split, join,
        /// startsWith, endsWith and concat nodes below build their single argument the same way.
        /// </summary>
        public QueryJsContainsFunction( int sourceIndex, QueryJsAstNode subject, List<QueryJsAstNode> args ): base( sourceIndex, subject ) {
            Arg = args[0];
        }

        public QueryJsAstNode Arg { get; }

        protected override object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject ) {
            return visitor.VisitContains( SourceIndex, evaluatedSubject, Arg.Accept( visitor ) );
        }

    }


    public class QueryJsSplitFunction: QueryJsFunction {

        public QueryJsSplitFunction( int sourceIndex, QueryJsAstNode subject, List<QueryJsAstNode> args ): base( sourceIndex, subject ) {
            Arg = args[0];
        }

        public QueryJsAstNode Arg { get; }

        protected override object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject ) {
            return visitor.VisitSplit( SourceIndex, evaluatedSubject, Arg.Accept( visitor ) );
        }

    }


    public class QueryJsJoinFunction: QueryJsFunction {

        public QueryJsJoinFunction( int sourceIndex, QueryJsAstNode subject, List<QueryJsAstNode> args ): base( sourceIndex, subject ) {
            Arg = args[0];
        }

        public QueryJsAstNode Arg { get; }

        protected override object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject ) {
            return visitor.VisitJoin( SourceIndex, evaluatedSubject, Arg.Accept( visitor ) );
        }

    }


    public class QueryJsStartsWithFunction: QueryJsFunction {

        public QueryJsStartsWithFunction( int sourceIndex, QueryJsAstNode subject, List<QueryJsAstNode> args ): base( sourceIndex, subject ) {
            Arg = args[0];
        }

        public QueryJsAstNode Arg { get; }

        protected override object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject ) {
            return visitor.VisitStartsWith( SourceIndex, evaluatedSubject, Arg.Accept( visitor ) );
        }

    }


    public class QueryJsEndsWithFunction: QueryJsFunction {

        public QueryJsEndsWithFunction( int sourceIndex, QueryJsAstNode subject, List<QueryJsAstNode> args ): base( sourceIndex, subject ) {
            Arg = args[0];
        }

        public QueryJsAstNode Arg { get; }

        protected override object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject ) {
            return visitor.VisitEndsWith( SourceIndex, evaluatedSubject, Arg.Accept( visitor ) );
        }

    }


    public class QueryJsConcatFunction: QueryJsFunction {

        /// <summary>
        /// Only args[0] is stored here, under the name Arg0, and there is no second argument
        /// property.
        /// </summary>
        public QueryJsConcatFunction( int sourceIndex, QueryJsAstNode subject, List<QueryJsAstNode> args ): base( sourceIndex, subject ) {
            Arg0 = args[0];
        }

        public QueryJsAstNode Arg0 { get; }

        protected override object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject ) {
            return visitor.VisitConcat( SourceIndex, evaluatedSubject, Arg0.Accept( visitor ) );
        }

    }


    public class QueryJsReplaceFunction: QueryJsFunction {

        /// <summary>
        /// Unlike the list-based calls, both arguments arrive as separate nodes, together with the
        /// parameter names handed to the visitor alongside the deferred Arg1.
        /// </summary>
        public QueryJsReplaceFunction( int sourceIndex, QueryJsAstNode subject, QueryJsAstNode arg0, QueryJsAstNode arg1, string[] parameterNames ):
            base( sourceIndex, subject )
        {
            ParameterNames = parameterNames;
            Arg0 = arg0;
            Arg1 = arg1;
        }

        public QueryJsAstNode Arg0 { get; }
        public QueryJsAstNode Arg1 { get; }
        public string[] ParameterNames { get; }

        protected override object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject ) {
            // Arg0 is evaluated now, after the subject, but Arg1 is wrapped in a lambda so the
            // visitor decides whether, when and how often it is evaluated.
            return visitor.VisitReplace( SourceIndex, evaluatedSubject, Arg0.Accept( visitor ), () => Arg1.Accept( visitor ), ParameterNames );
        }

    }


    public class QueryJsIncludesFunction: QueryJsFunction {

        /// <summary>
        /// Both nodes are stored as given; Accept evaluates each of them unconditionally, so
        /// neither may be null.
        /// </summary>
        public QueryJsIncludesFunction( int sourceIndex, QueryJsAstNode subject, QueryJsAstNode searchString, QueryJsAstNode position ): base( sourceIndex, subject ) {
            SearchString = searchString;
            Position = position;
        }

        public QueryJsAstNode SearchString { get; }
        public QueryJsAstNode Position { get; }

        protected override object OnAccept( IQueryJsAstNodeVisitor visitor, object evaluatedSubject ) {
            // Evaluation order is subject, then SearchString, then Position.
            return visitor.VisitIncludes( SourceIndex, evaluatedSubject, SearchString.Accept( visitor ), Position.Accept( visitor ) );
        }

    }

    /// <summary>
    /// Derives straight from QueryJsAstNode, so there is no subject and no null check; a null value
    /// from Link or Text is passed on to the visitor as is.
    /// </summary>
    public class QueryJsHyperlinkFunction: QueryJsAstNode {

        public QueryJsHyperlinkFunction( int sourceIndex, QueryJsAstNode link, QueryJsAstNode text ): base( sourceIndex ) {
            Link = link;
            Text = text;
        }

        public QueryJsAstNode Link { get; }
        public QueryJsAstNode Text { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitHyperlink( SourceIndex, Link.Accept( visitor ), Text.Accept( visitor ) );
        }

    }

    /// <summary>
    /// Subject, Width, Height and the three background channels are required nodes, while
    /// RenderMode and PmiInFront may be null.
    /// </summary>
    public class QueryJsGetImageFunction: QueryJsAstNode {

        public QueryJsGetImageFunction( int sourceIndex, QueryJsAstNode subject,
            QueryJsAstNode width, QueryJsAstNode height,
            QueryJsAstNode backgroundRed, QueryJsAstNode backgroundGreen, QueryJsAstNode backgroundBlue,
            QueryJsAstNode renderMode, QueryJsAstNode pmiInFront ) :
            base( sourceIndex )
        {
            Subject = subject;
            Width = width;
            Height = height;
            BackgroundRed = backgroundRed;
            BackgroundGreen = backgroundGreen;
            BackgroundBlue = backgroundBlue;
            RenderMode = renderMode;
            PmiInFront = pmiInFront;
        }

        public QueryJsAstNode Subject { get; }
        public QueryJsAstNode Width { get; }
        public QueryJsAstNode Height { get; }
        public QueryJsAstNode BackgroundRed { get; }
        public QueryJsAstNode BackgroundGreen { get; }
        public QueryJsAstNode BackgroundBlue { get; }
        public QueryJsAstNode RenderMode { get; }
        public QueryJsAstNode PmiInFront { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // Operands are evaluated in parameter order; a missing RenderMode or PmiInFront node
            // reaches the visitor as null without any evaluation, whereas a null among the other
            // nodes throws when Accept is called on it.
            return visitor.VisitGetImage(
                SourceIndex,
                Subject.Accept( visitor ),
                Width.Accept( visitor ),
                Height.Accept( visitor ),
                BackgroundRed.Accept( visitor ),
                BackgroundGreen.Accept( visitor ),
                BackgroundBlue.Accept( visitor ),
                RenderMode != null ? RenderMode.Accept( visitor ) : null,
                PmiInFront != null ? PmiInFront.Accept( visitor ) : null );
        }


    }

    /// <summary>
    /// Single-operand node outside QueryJsFunction, so a null subject value is passed to the
    /// visitor instead of being rejected here; the tree-to-table, grayscale, reverse, rows and
    /// toString nodes behave the same.
    /// </summary>
    public class QueryJsGetAnnotationImageFunction: QueryJsAstNode {

        public QueryJsGetAnnotationImageFunction( int sourceIndex, QueryJsAstNode subject ) :
            base( sourceIndex )
        {
            Subject = subject;
        }

        public QueryJsAstNode Subject { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitGetAnnotationImage(
                SourceIndex,
                Subject.Accept( visitor )            );
        }


    }

    public class QueryJsTreeToTableFunction: QueryJsAstNode {

        public QueryJsTreeToTableFunction( int sourceIndex, QueryJsAstNode subject ) :
            base( sourceIndex ) {
            Subject = subject;
        }

        public QueryJsAstNode Subject { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitTreeToTable(
                SourceIndex,
                Subject.Accept( visitor )
            );
        }


    }

    public class QueryJsGrayScaleFunction : QueryJsAstNode {

        public QueryJsGrayScaleFunction( int sourceIndex, QueryJsAstNode subject ) :
            base( sourceIndex ) {
            Subject = subject;
        }

        public QueryJsAstNode Subject { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitGrayScale(
                SourceIndex,
                Subject.Accept( visitor )
            );
        }


    }

    /// <summary>
    /// Subject, Width and Height are evaluated in that order before VisitResize, and none of their
    /// values is checked for null here.
    /// </summary>
    public class QueryJsResizeFunction : QueryJsAstNode {

        public QueryJsResizeFunction( int sourceIndex, QueryJsAstNode subject, QueryJsAstNode width, QueryJsAstNode height ) :
            base( sourceIndex ) {
            Subject = subject;
            Width = width;
            Height = height;
        }

        public QueryJsAstNode Subject { get; }
        public QueryJsAstNode Width { get; }
        public QueryJsAstNode Height { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitResize(
                SourceIndex,
                Subject.Accept( visitor ), Width.Accept( visitor ), Height.Accept( visitor )
            );
        }


    }

    /// <summary>
    /// The message expression is evaluated first; what is raised, and with what text, is decided
    /// entirely by VisitThrow.
    /// </summary>
    public class QueryJsThrowFunction: QueryJsAstNode {

        public QueryJsThrowFunction( int sourceIndex, QueryJsAstNode message ): base( sourceIndex ) {
            Message = message;
        }

        public QueryJsAstNode Message { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitThrow( SourceIndex, Message.Accept( visitor ) );
        }

    }

    /// <summary>
    /// Has no child nodes: the object type id is fixed when the tree is built and is passed
    /// straight to the visitor.
    /// </summary>
    public class QueryJsGetAttributeNamesFunction: QueryJsAstNode {

        public QueryJsGetAttributeNamesFunction( int sourceIndex, Core.Framework.DynamicObjectModel.DynamicObjectTypeId objectTypeId ) : base( sourceIndex ) {
            ObjectTypeId = objectTypeId;
        }

        public Core.Framework.DynamicObjectModel.DynamicObjectTypeId ObjectTypeId { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitGetAttributeNames( SourceIndex, ObjectTypeId );
        }

    }

    public class QueryJsGetDynamicObjectsFunction : QueryJsAstNode {

        public QueryJsGetDynamicObjectsFunction( int sourceIndex, Core.Framework.DynamicObjectModel.DynamicObjectTypeId objectTypeId, QueryJsAstNode subject ) : base( sourceIndex ) {
            ObjectTypeId = objectTypeId;
            Subject = subject;
        }

        public Core.Framework.DynamicObjectModel.DynamicObjectTypeId ObjectTypeId { get; }
        public QueryJsAstNode Subject { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // Subject is optional: a null node gives the visitor null, otherwise it gets the
            // evaluated value, together with the fixed type id.
            return visitor.VisitGetDynamicObjects( SourceIndex, Subject?.Accept( visitor ), ObjectTypeId );
        }

    }

    /// <summary>
    /// Callback-taking call: Subject is evaluated eagerly, while Function stays unevaluated.
    /// </summary>
    public class QueryJsMapFunction: QueryJsAstNode {

        public QueryJsMapFunction( int sourceIndex, QueryJsAstNode subject, QueryJsAstNode function, string[] parameterNames ): base( sourceIndex ) {
            Subject = subject;
            Function = function;
            ParameterNames = parameterNames;
        }

        public QueryJsAstNode Subject { get; }
        public QueryJsAstNode Function { get; }
        public string[] ParameterNames { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // Function is wrapped in a lambda so the visitor can run it as often as it needs,
            // using ParameterNames for the callback's parameters; ParameterNames comes first in
            // the call but is only a stored array.
            return visitor.VisitMap( SourceIndex, ParameterNames, Subject.Accept( visitor ), () => Function.Accept( visitor ) );
        }

    }


    /// <summary>
    /// Same deferred-callback shape as map, with the comparison callback kept in CompareFunction.
    /// </summary>
    public class QueryJsSortFunction: QueryJsAstNode {

        public QueryJsSortFunction( int sourceIndex, QueryJsAstNode subject, QueryJsAstNode compareFunction, string[] parameterNames ): base( sourceIndex ) {
            Subject = subject;
            CompareFunction = compareFunction;
            ParameterNames = parameterNames;
        }

        public QueryJsAstNode Subject { get; }
        public QueryJsAstNode CompareFunction { get; }
        public string[] ParameterNames { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // Subject is evaluated before the visitor runs; CompareFunction runs only when the
            // visitor invokes the lambda.
            return visitor.VisitSort( SourceIndex, ParameterNames, Subject.Accept( visitor ), () => CompareFunction.Accept( visitor ) );
        }

    }


    public class QueryJsReverseFunction: QueryJsAstNode {

        public QueryJsReverseFunction( int sourceIndex, QueryJsAstNode subject ): base( sourceIndex ) {
            Subject = subject;
        }

        public QueryJsAstNode Subject { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitReverse( SourceIndex, Subject.Accept( visitor ) );
        }

    }


    /// <summary>
    /// Same deferred-callback shape as map; Subject is evaluated up front and Function is left to
    /// the visitor.
    /// </summary>
    public class QueryJsFindIndexFunction: QueryJsAstNode {

        public QueryJsFindIndexFunction( int sourceIndex, QueryJsAstNode subject, QueryJsAstNode function, string[] parameterNames ): base( sourceIndex ) {
            Subject = subject;
            Function = function;
            ParameterNames = parameterNames;
        }

        public QueryJsAstNode Subject { get; }
        public QueryJsAstNode Function { get; }
        public string[] ParameterNames { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitFindIndex( SourceIndex, ParameterNames, Subject.Accept( visitor ), () => Function.Accept( visitor ) );
        }

    }


    public class QueryJsGetRowsFunction : QueryJsAstNode {

        public QueryJsGetRowsFunction( int sourceIndex, QueryJsAstNode subject ) : base( sourceIndex ) {
            Subject = subject;
        }

        public QueryJsAstNode Subject { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitGetRows( SourceIndex, Subject.Accept( visitor ) );
        }

    }


    /// <summary>
    /// Same deferred-callback shape as map, with Function passed as a lambda to VisitFilter.
    /// </summary>
    public class QueryJsFilterFunction: QueryJsAstNode {

        public QueryJsFilterFunction( int sourceIndex, QueryJsAstNode subject, QueryJsAstNode function, string[] parameterNames ): base( sourceIndex ) {
            Subject = subject;
            Function = function;
            ParameterNames = parameterNames;
        }

        public QueryJsAstNode Subject { get; }
        public QueryJsAstNode Function { get; }
        public string[] ParameterNames { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitFilter( SourceIndex, ParameterNames, Subject.Accept( visitor ), () => Function.Accept( visitor ) );
        }

    }


    /// <summary>
    /// Like map, but it also carries an initial value node that is evaluated before the visitor
    /// runs.
    /// </summary>
    public class QueryJsReduceFunction: QueryJsAstNode {

        public QueryJsReduceFunction( int sourceIndex, QueryJsAstNode subject, QueryJsAstNode function, string[] parameterNames,
                                      QueryJsAstNode initialValue ): base( sourceIndex )
        {
            Subject = subject;
            Function = function;
            ParameterNames = parameterNames;
            InitialValue = initialValue;
        }

        public QueryJsAstNode Subject { get; }
        public QueryJsAstNode Function { get; }
        public string[] ParameterNames { get; }
        public QueryJsAstNode InitialValue { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // Subject is evaluated first, then InitialValue, and both values are ready before
            // VisitReduce starts; only Function is deferred.
            return visitor.VisitReduce( SourceIndex, ParameterNames, Subject.Accept( visitor ), InitialValue.Accept( visitor ), () => Function.Accept( visitor ) );
        }

    }

    /// <summary>
    /// Carries only a name; resolving it to a value is left entirely to VisitVariable.
    /// </summary>
    public class QueryJsVariable: QueryJsAstNode {

        public QueryJsVariable( int sourceIndex, string name ): base( sourceIndex ) {
            Name = name;
        }

        public string Name { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitVariable( SourceIndex, Name );
        }


    }

    public class QueryJsToStringFunction: QueryJsAstNode {

        public QueryJsToStringFunction( int sourceIndex, QueryJsAstNode subject ): base( sourceIndex ) {
            Subject = subject;
        }

        public QueryJsAstNode Subject { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitToString( SourceIndex, Subject.Accept( visitor ) );
        }

    }

    /// <summary>
    /// Two-operand call outside QueryJsFunction, so there is no null check on the subject value.
    /// </summary>
    public class QueryJsToFixedFunction: QueryJsAstNode {

        public QueryJsToFixedFunction( int sourceIndex, QueryJsAstNode subject, QueryJsAstNode fractionDigits ): base( sourceIndex ) {
            Subject = subject;
            FractionDigits = fractionDigits;
        }

        public QueryJsAstNode Subject { get; }
        public QueryJsAstNode FractionDigits { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // Subject is evaluated before FractionDigits, and FractionDigits must be a node
            // because it is evaluated unconditionally.
            return visitor.VisitToFixed( SourceIndex, Subject.Accept( visitor ), FractionDigits.Accept( visitor ) );
        }

    }

    /// <summary>
    /// Shared storage for two-operand nodes; each subclass chooses the visitor method and whether
    /// Rhs is evaluated eagerly or passed as a lambda.
    /// </summary>
    public abstract class QueryJsSimpleOperator: QueryJsAstNode {

        protected QueryJsSimpleOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex ) {
            Lhs = lhs;
            Rhs = rhs;
        }

        public QueryJsAstNode Lhs { get; }
        public QueryJsAstNode Rhs { get; }

    }

    public class QueryJsMultiplicationOperator: QueryJsSimpleOperator {

        public QueryJsMultiplicationOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // Lhs is evaluated before Rhs because C# evaluates arguments left to right; the eager
            // operators below keep that order.
            return visitor.VisitMultiply( SourceIndex, Lhs.Accept( visitor ), Rhs.Accept( visitor ) );
        }

    }

    public class QueryJsPlusOperator: QueryJsSimpleOperator {

        public QueryJsPlusOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // Lhs is null-conditional here: a node built without a left operand gives the visitor
            // null as the left value, while Rhs is still required.
            return visitor.VisitPlus( SourceIndex, Lhs?.Accept( visitor ), Rhs.Accept( visitor ) );
        }

    }

    public class QueryJsSubtractionOperator: QueryJsSimpleOperator {

        public QueryJsSubtractionOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // Same null-conditional left operand as plus, so a missing Lhs node gives the visitor
            // null rather than throwing.
            return visitor.VisitSubtract( SourceIndex, Lhs?.Accept( visitor ), Rhs.Accept( visitor ) );
        }

    }

    public class QueryJsDivisionOperator: QueryJsSimpleOperator {

        public QueryJsDivisionOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // Both operands are required nodes and both are evaluated before VisitDivide runs.
            return visitor.VisitDivide( SourceIndex, Lhs.Accept( visitor ), Rhs.Accept( visitor ) );
        }

    }

    public class QueryJsEqualsOperator: QueryJsSimpleOperator {

        public QueryJsEqualsOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // The equality nodes differ only in the visitor method they call; the comparison rules
            // live in the visitor.
            return visitor.VisitEquals( SourceIndex, Lhs.Accept( visitor ), Rhs.Accept( visitor ) );
        }

    }

    public class QueryJsStrictEqualsOperator: QueryJsSimpleOperator {

        public QueryJsStrictEqualsOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitStrictEquals( SourceIndex, Lhs.Accept( visitor ), Rhs.Accept( visitor ) );
        }

    }

    public class QueryJsNotEqualsOperator: QueryJsSimpleOperator {

        public QueryJsNotEqualsOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitNotEquals( SourceIndex, Lhs.Accept( visitor ), Rhs.Accept( visitor ) );
        }

    }

    public class QueryJsStrictNotEqualsOperator: QueryJsSimpleOperator {

        public QueryJsStrictNotEqualsOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitStrictNotEquals( SourceIndex, Lhs.Accept( visitor ), Rhs.Accept( visitor ) );
        }

    }

    /// <summary>
    /// The relational operators evaluate both sides eagerly, left first, and leave the comparison
    /// itself to the visitor.
    /// </summary>
    public class QueryJsLessThanOperator: QueryJsSimpleOperator {

        public QueryJsLessThanOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitLessThan( SourceIndex, Lhs.Accept( visitor ), Rhs.Accept( visitor ) );
        }

    }

    public class QueryJsGreaterThanOperator: QueryJsSimpleOperator {

        public QueryJsGreaterThanOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitGreaterThan( SourceIndex, Lhs.Accept( visitor ), Rhs.Accept( visitor ) );
        }

    }

    public class QueryJsGreaterThanOrEqualOperator: QueryJsSimpleOperator {

        public QueryJsGreaterThanOrEqualOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitGreaterThanOrEqual( SourceIndex, Lhs.Accept( visitor ), Rhs.Accept( visitor ) );
        }

    }

    public class QueryJsLessThanOrEqualOperator: QueryJsSimpleOperator {

        public QueryJsLessThanOrEqualOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            return visitor.VisitLessThanOrEqual( SourceIndex, Lhs.Accept( visitor ), Rhs.Accept( visitor ) );
        }

    }

    public class QueryJsLogicalAndOperator: QueryJsSimpleOperator {

        public QueryJsLogicalAndOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // Rhs is deferred in a lambda so the visitor can skip evaluating it when the left
            // value already settles the result.
            return visitor.VisitLogicalAnd( SourceIndex, Lhs.Accept( visitor ), () => Rhs.Accept( visitor ) );
        }

    }

    public class QueryJsLogicalOrOperator: QueryJsSimpleOperator {

        public QueryJsLogicalOrOperator( int sourceIndex, QueryJsAstNode lhs, QueryJsAstNode rhs ): base( sourceIndex, lhs, rhs ) {
        }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // Same deferral as logical and: Lhs is always evaluated, and Rhs only if the visitor
            // invokes the lambda.
            return visitor.VisitLogicalOr( SourceIndex, Lhs.Accept( visitor ), () => Rhs.Accept( visitor ) );
        }

    }

 
    public class QueryJsConditionalOperator: QueryJsAstNode {

        public QueryJsConditionalOperator( int sourceIndex, QueryJsAstNode condition, QueryJsAstNode assignmentExpressionTrue, QueryJsAstNode assignmentExpressionFalse ): base( sourceIndex ) {
            Condition = condition;
            AssignmentExpressionTrue = assignmentExpressionTrue;
            AssignmentExpressionFalse = assignmentExpressionFalse;
        }

        public QueryJsAstNode Condition { get; }
        public QueryJsAstNode AssignmentExpressionTrue { get; }
        public QueryJsAstNode AssignmentExpressionFalse { get; }

        public override object Accept( IQueryJsAstNodeVisitor visitor ) {
            // Only Condition is evaluated eagerly; each branch is a lambda, so the visitor can run
            // just the branch it selects, and the node itself is passed along as well.
            return visitor.VisitConditionalOperator( SourceIndex, Condition.Accept( visitor ), () => AssignmentExpressionTrue.Accept( visitor ), () => AssignmentExpressionFalse.Accept( visitor ), this );
        }

    }

}
