/*
 * Folds the constant parts of a parsed query-script tree into literal nodes by walking the tree as
 * a visitor that rebuilds every node. Most Visit methods receive children that have already been
 * visited, while some receive callbacks that decide when, or whether, a child is visited. When the
 * operands a method needs are literals, it still builds the operator node, runs it through one
 * shared QueryJsInterpreter, and wraps the returned value as a literal using the InterpretWith
 * helpers. Top-level objects, object collections, attribute names and top-level attribute values
 * are resolved the same way through the delegates given to the constructor. Unknown attribute
 * names met while rewriting property access are collected as warnings for the life of the instance
 * and read through Warning.
 */
using Selmevex.Core.Framework.DynamicObjectModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// This class optimizes the query js ast nodes by converting constant sub-expressions to literals
    /// This is done by interpreting the subtrees that consist only of literals
    /// </summary>
    public class QueryJsOptimizer: IQueryJsAstNodeVisitor
    {
        /// <summary>
        /// Every delegate is forwarded to one interpreter that all folding steps share.
        /// getAttributeIdFunc is also kept here, so that property access can be resolved to an
        /// attribute id and checked before anything is interpreted.
        /// </summary>
        public QueryJsOptimizer(
            Func<DynamicObjectTypeId, string, DynamicAttributeId> getAttributeIdFunc,
            Func<IDynamicObject, DynamicAttributeId, object> getAttributeValue,
            Func<DynamicObjectTypeId, IDynamicObject> getTopLevelObjectFunc,
            Func<DynamicObjectTypeId, IEnumerable<IDynamicObject>> getObjectCollectionFunc,
            Func<DynamicObjectTypeId, string[]> getAttributeNamesFunc,
            Func<ICadGdtAnnotation,Bitmap> generateAnnotationImageFunc)
        {
            this.getAttributeIdFunc = getAttributeIdFunc;
            interpreter = new QueryJsInterpreter(
                getAttributeIdFunc,
                getAttributeValue,
                null,
                getTopLevelObjectFunc,
                getObjectCollectionFunc,
                getAttributeNamesFunc,
                generateAnnotationImageFunc);
            // The interpreter is configured here, before any visit can run, so every later
            // Interpret call made while folding uses this setting.
            interpreter.AllowAnyReturnType();
        }

        /// <summary>
        /// Joins the distinct recorded messages with CRLF, in the dictionary's enumeration order,
        /// and returns null rather than an empty string when nothing was recorded. For keys "A" and
        /// "B", the first pass turns null into "" and appends "A". The second pass sees non-empty
        /// text, adds "\r\n" and then "B", giving "A\r\nB".
        /// </summary>
        public string Warning
        {
            get
            {
                string warningMessages = null;
                foreach (string warningMessage in warnings.Keys)
                {
                    if (warningMessages == null)
                    {
                        warningMessages = "";
                    }
                    else if (warningMessages.Length > 0)
                    {
                        warningMessages += "\r\n";
                    }
                    warningMessages += warningMessage;
                }
                return warningMessages;
            }
        }

        /// <summary>
        /// Entry point: the root node drives the walk and the rebuilt root is cast back to a node.
        /// A fully constant tree comes back as a single literal; otherwise a new tree with its
        /// folded subtrees is returned. Warnings from earlier calls on the same instance stay in
        /// Warning.
        /// </summary>
        public QueryJsAstNode Optimize(QueryJsAstNode ast)
        {
            return (QueryJsAstNode)ast.Accept(this);
        }

        // Visitor
        public object VisitGetDynamicObject(int sourceIndex, DynamicObjectTypeId objectTypeId, bool isTop)
        {
            // This is kept as a node instead of being folded, so that VisitGetPropertyValue and
            // VisitGetDynamicObjects can inspect its ObjectTypeId and IsTop and make their own
            // folding decisions.
            return new QueryJsGetDynamicObject(sourceIndex, objectTypeId, isTop);
        }

        public object VisitConcat(int sourceIndex, object subject, object arg0)
        {
            // String helpers such as concat wrap their single argument in a one-item list and are
            // rebuilt without folding, even when the subject and the argument are both literals.
            var result = new QueryJsConcatFunction(
                                sourceIndex,
                                (QueryJsAstNode)subject,
                                new List<QueryJsAstNode> { (QueryJsAstNode)arg0 });
            return result;
        }

        public object VisitReplace(int sourceIndex, object subject, object arg0, Func<object> getArg1, string[] parameterNames)
        {
            // getArg1 is called unconditionally, before the folding test, so the replacement
            // subtree is always visited and optimized.
            QueryJsAstNode rhs = (QueryJsAstNode)getArg1();
            QueryJsReplaceFunction result = new QueryJsReplaceFunction(sourceIndex
                                                                     , (QueryJsAstNode)subject
                                                                     , (QueryJsAstNode)arg0
                                                                     , rhs
                                                                     , parameterNames);

            // Folding needs a literal-string subject, a pattern that is either a literal string or
            // a regular expression already compiled by VisitRegExp, and a literal-string
            // replacement. The interpreter result must then be a string, or the cast in
            // InterpretWithLiteralStringResult throws.
            if (subject is QueryJsLiteralString &&
                 (arg0 is QueryJsLiteralString || arg0 is QueryJsCompiledRegExp) &&
                    rhs is QueryJsLiteralString)
            {
                return InterpretWithLiteralStringResult(sourceIndex, result);
            }

            return result;
        }

        public object VisitSubstring(int sourceIndex, object subject, object arg0, object arg1)
        {
            // The two arguments go into the list in call order; substring is never folded here.
            var result = new QueryJsSubstringFunction(
                                    sourceIndex,
                                    (QueryJsAstNode)subject,
                                    new List<QueryJsAstNode> { (QueryJsAstNode)arg0, (QueryJsAstNode)arg1 });
            return result;
        }

        /// <summary>
        /// Gets the attribute identifier, and write warning message when it does not exist
        /// </summary>
        private DynamicAttributeId GetAttributeId(DynamicObjectTypeId objectTypeId, QueryJsLiteralString attributeNameLiteral)
        {
            DynamicAttributeId attributeId = getAttributeIdFunc(objectTypeId, attributeNameLiteral.Text);

            // The message is used as a dictionary key, so a missing attribute that is referenced
            // many times yields one warning. InvalidId is still returned, so callers must check
            // for it.
            if (attributeId == DynamicAttributeId.InvalidId)
            {
                warnings["The " + objectTypeId.DebugName + " attribute named '" + attributeNameLiteral.Text + "' does not exist."] = true;
            }

            return attributeId;
        }

        public object VisitGetDynamicObjects(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId)
        {
            var result = new QueryJsGetDynamicObjectsFunction(sourceIndex, objectTypeId, (QueryJsAstNode)subject);
            QueryJsGetDynamicObject getDynamicObjectSubject = subject as QueryJsGetDynamicObject;
            // Pregeneration is allowed only when there is no subject or the subject is the
            // top-level object. For any other subject the function node is kept as built.
            bool canPregenerate =
                subject == null ||
                (getDynamicObjectSubject != null && getDynamicObjectSubject.IsTop);
            if (canPregenerate)
            {
                // The interpreter result must be an object[]. Each element becomes an object
                // literal with this sourceIndex, and an empty result folds to an empty literal
                // array.
                var part1 = ((object[])interpreter.Interpret(result)).Select(item => new QueryJsLiteralObject(sourceIndex, item));
                return new QueryJsLiteralArray(sourceIndex, part1.ToArray());
            }
            else
            {
                return result;
            }
        }

        public object VisitGetAttributeNames(int sourceIndex, DynamicObjectTypeId objectTypeId)
        {
            var result = new QueryJsGetAttributeNamesFunction(sourceIndex, objectTypeId);
            // The node depends only on the type id, so this lookup is always folded; the
            // interpreter result must be a string[] or the cast throws.
            var part1 = ((string[])interpreter.Interpret(result)).Select(item => new QueryJsLiteralString(sourceIndex, item));
            return new QueryJsLiteralArray(sourceIndex, part1.ToArray());
        }

        public object VisitGetAttributeValue(int sourceIndex, DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId, bool isTopLevel)
        {
            var result = new QueryJsGetAttributeValue(
                    sourceIndex,
                    objectTypeId,
                    attributeId,
                    isTopLevel);

            // Only top-level reads are folded, and the literal kind follows the runtime type of
            // the value as mapped by InterpretWithLiteralResult; a non-top read stays as a node.
            if (isTopLevel)
            {
                // Top level dynamic object never changes, so we can easily determine the literal result and return that.
                var value = InterpretWithLiteralResult(sourceIndex, result);
                return value;
            }
            else
            {
                return result;
            }
        }

        public object VisitNull(int sourceIndex)
        {
            // Leaf visits rebuild a literal at the same source index. These are the base cases
            // whose types the parent visits test before deciding to fold.
            return new QueryJsLiteralNull(sourceIndex);
        }

        public object VisitNumber(int sourceIndex, double number)
        {
            return new QueryJsLiteralNumber(sourceIndex, number);
        }

        public object VisitString(int sourceIndex, string text)
        {
            return new QueryJsLiteralString(sourceIndex, text);
        }

        public object VisitBoolean(int sourceIndex, bool value)
        {
            return new QueryJsLiteralBoolean(sourceIndex, value);
        }

        public object VisitObject(int sourceIndex, object value)
        {
            return new QueryJsLiteralObject(sourceIndex, value);
        }

        public object VisitEmptyStatement(int sourceIndex)
        {
            return new QueryJsEmptyStatement(sourceIndex);
        }

        public object VisitUndefined(int sourceIndex, QueryJsLiteralUndefined queryJsLiteralUndefined)
        {
            // Returns the same undefined instance it was given, not a new one, matching the way
            // the interpret helpers pass undefined values through unchanged.
            return queryJsLiteralUndefined;
        }

        public object VisitArray(int sourceIndex, object[] arrayItems)
        {
            // Precondition: every item must already be a QueryJsLiteral, otherwise Cast throws
            // InvalidCastException while ToArray runs.
            return new QueryJsLiteralArray(sourceIndex, arrayItems.Cast<QueryJsLiteral>().ToArray());
        }

        public object VisitRegExp(int sourceIndex, QueryJsRuntimeRegEx runtimeRegex, QueryJsRegExp regExpNode)
        {
            QueryJsDynamicRegExp regExp = regExpNode as QueryJsDynamicRegExp;
            // Only a dynamic regular expression whose pattern and modifiers both visited to
            // literal strings is compiled. Each literal is run through the interpreter, and its
            // string result becomes the text.
            if (regExp != null)
            {
                QueryJsAstNode patternNode = regExp.PatternNode;
                QueryJsAstNode modifiersNode = regExp.ModifiersNode;
                if (patternNode is QueryJsLiteralString &&
                    modifiersNode is QueryJsLiteralString)
                {
                    return new QueryJsCompiledRegExp(sourceIndex,
                                InterpretWithLiteralStringResult(patternNode.SourceIndex, patternNode).Text,
                                InterpretWithLiteralStringResult(modifiersNode.SourceIndex, modifiersNode).Text);
                }
            }
            // Any other node, including a regular expression that is not dynamic, is returned
            // exactly as passed in.
            return regExpNode;
        }

        public object VisitExec(int sourceIndex, object subject, object arg)
        {
            // The subject must be a regular-expression node or the cast throws; exec is never
            // folded.
            return new QueryJsExecFunction(sourceIndex, (QueryJsRegExp)subject, (QueryJsAstNode)arg);
        }

        public object VisitPlus(int sourceIndex, object lhs, object rhs)
        {
            QueryJsPlusOperator result = new QueryJsPlusOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
            // Three literal pairings fold: number plus number gives a number, string plus number
            // or string gives a string, and number plus string gives a string. For the literals
            // "a" and 1, the second test matches and the interpreter's string result is wrapped.
            // Any other pair, such as one with a boolean operand, keeps the operator node.
            if (result.Lhs is QueryJsLiteralNumber &&
                result.Rhs is QueryJsLiteralNumber)
            {
                return InterpretWithLiteralNumberResult(sourceIndex, result);
            }

            if (result.Lhs is QueryJsLiteralString &&
                (result.Rhs is QueryJsLiteralNumber || result.Rhs is QueryJsLiteralString))
            {
                return InterpretWithLiteralStringResult(sourceIndex, result);
            }
            if (result.Lhs is QueryJsLiteralNumber && result.Rhs is QueryJsLiteralString)
            {
                return InterpretWithLiteralStringResult(sourceIndex, result);
            }
            return result;
        }

        public object VisitSubtract(int sourceIndex, object lhs, object rhs)
        {
            QueryJsSubtractionOperator result = new QueryJsSubtractionOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
            // Only two number literals fold; a literal string operand keeps the node, unlike in
            // VisitPlus.
            if (result.Lhs is QueryJsLiteralNumber &&
                result.Rhs is QueryJsLiteralNumber)
            {
                return InterpretWithLiteralNumberResult(sourceIndex, result);
            }
            return result;
        }

        public object VisitMultiply(int sourceIndex, object lhs, object rhs)
        {
            QueryJsMultiplicationOperator result = new QueryJsMultiplicationOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
            // Same rule as subtraction: both operands must be number literals.
            if (result.Lhs is QueryJsLiteralNumber &&
                result.Rhs is QueryJsLiteralNumber)
            {
                return InterpretWithLiteralNumberResult(sourceIndex, result);
            }
            return result;
        }

        public object VisitDivide(int sourceIndex, object lhs, object rhs)
        {
            QueryJsDivisionOperator result = new QueryJsDivisionOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
            // A literal zero divisor is folded too, into whatever double the interpreter returns.
            if (result.Lhs is QueryJsLiteralNumber &&
                result.Rhs is QueryJsLiteralNumber)
            {
                return InterpretWithLiteralNumberResult(sourceIndex, result);
            }
            return result;
        }

        public object VisitToString(int sourceIndex, object subject)
        {
            // toString and toFixed are rebuilt without folding, even on literal operands.
            return new QueryJsToStringFunction(sourceIndex, (QueryJsAstNode)subject);
        }

        public object VisitToFixed(int sourceIndex, object subject, object fractionDigits)
        {
            return new QueryJsToFixedFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)fractionDigits);
        }

        public object VisitGroup(int sourceIndex, object group)
        {
            // A literal inside parentheses replaces the group, so a folded inner expression
            // reaches its parent as a bare literal and the parent can fold further.
            if (group is QueryJsLiteral)
            {
                return group;
            }
            return new QueryJsGroup(sourceIndex, (QueryJsAstNode)group);
        }

        public object VisitGetImage(int sourceIndex, object subject, object width, object height,
            object backgroundRed, object backgroundGreen, object backgroundBlue, object renderMode, object pmiInFront)
        {
            // All eight arguments stay nodes; no image is generated while optimizing.
            return new QueryJsGetImageFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)width,
                (QueryJsAstNode)height, (QueryJsAstNode)backgroundRed, (QueryJsAstNode)backgroundGreen,
                (QueryJsAstNode)backgroundBlue, (QueryJsAstNode)renderMode, (QueryJsAstNode)pmiInFront);
        }

        public object VisitBuiltInVariable(int sourceIndex, string variableName)
        {
            return new QueryJsBuiltInVariable(sourceIndex, variableName);
        }

        public object VisitEquals(int sourceIndex, object lhs, object rhs)
        {
            QueryJsEqualsOperator result = new QueryJsEqualsOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
            // Any two literals, of any kind, fold; the interpreter result must be a bool or the
            // cast throws.
            if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
            {
                return InterpretWithLiteralBoolResult(sourceIndex, result);
            }
            return result;
        }

        public object VisitStrictEquals(int sourceIndex, object lhs, object rhs)
        {
            QueryJsStrictEqualsOperator result = new QueryJsStrictEqualsOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
            // Same folding rule as loose equality, with the strict operator node.
            if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
            {
                return InterpretWithLiteralBoolResult(sourceIndex, result);
            }
            return result;
        }

        public object VisitNotEquals(int sourceIndex, object lhs, object rhs)
        {
            QueryJsNotEqualsOperator result = new QueryJsNotEqualsOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
            // Same folding rule as the other equality operators.
            if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
            {
                return InterpretWithLiteralBoolResult(sourceIndex, result);
            }
            return result;
        }

        public object VisitStrictNotEquals(int sourceIndex, object lhs, object rhs)
        {
            QueryJsStrictNotEqualsOperator result = new QueryJsStrictNotEqualsOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
            if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
            {
                return InterpretWithLiteralBoolResult(sourceIndex, result);
            }
            return result;
        }

        public object VisitConditionalOperator(int sourceIndex, object condition, Func<object> getAssignmentTrue, Func<object> getAssignmentFalse, QueryJsConditionalOperator originalNode)
        {
            // Only a boolean literal condition selects a branch; a literal of another kind, such
            // as a number, is treated like a non-literal condition.
            QueryJsLiteralBoolean literalConditionBoolean = condition as QueryJsLiteralBoolean;

            if (literalConditionBoolean != null)
            {
                // Only the chosen branch callback is invoked, so the other branch is dropped
                // without being visited.
                if (!literalConditionBoolean.Value)
                {
                    return getAssignmentFalse();
                }
                return getAssignmentTrue();
            }

            // Neither callback is invoked here, and originalNode is returned as passed in, so its
            // branches are not rebuilt by this visit.
            return originalNode;
        }

        public object VisitLogicalNotOperator(int sourceIndex, object expression)
        {
            QueryJsLogicalNotOperator negationNode = new QueryJsLogicalNotOperator(sourceIndex, (QueryJsAstNode)expression);
            // Any literal operand folds the negation into a boolean literal through the
            // interpreter.
            if (expression is QueryJsLiteral)
            {
                return InterpretWithLiteralBoolResult(sourceIndex, negationNode);
            }
            return negationNode;
        }

        public object VisitLogicalAnd(int sourceIndex, object lhs, Func<object> getRhsFunc)
        {
            // The right side is visited before the literal test, so it is always optimized, even
            // when the left side alone would decide the result.
            object rhs = getRhsFunc();

            // The fold returns one of the operand nodes itself, not a new boolean, just as &&
            // yields an operand value in script.
            if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
            {
                // Evaluate the boolean interpretation of the LHS
                bool lhsResult = interpreter.ToBoolean(interpreter.Interpret((QueryJsAstNode)lhs));
                if (!lhsResult)
                {
                    // lhs evaluates to false, so its safe to return the literal lhs node
                    return lhs;
                }
                else
                {
                    // lhs evaluates to true, so its safe to return the literal rhs node
                    return rhs;
                }
            }

            // Generate a LogicalAnd node, as at most 1 node is a literal, thus the result of the And operation is unknown.
            return new QueryJsLogicalAndOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
        }

        public object VisitLogicalOr(int sourceIndex, object lhs, Func<object> getRhsFunc)
        {
            var rhs = getRhsFunc();

            // Mirror of VisitLogicalAnd: a left side that converts to true is returned, otherwise
            // the right-hand literal is.
            if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
            {
                // Evaluate the boolean interpretation of the LHS
                bool lhsResult = interpreter.ToBoolean(interpreter.Interpret((QueryJsAstNode)lhs));
                if (lhsResult)
                {
                    // lhs evaluates to true, so its safe to return the literal lhs node
                    return lhs;
                }
                else
                {
                    // lhs evaluates to false, so its safe to return the literal rhs node
                    return rhs;
                }
            }

            // Generate a LogicalOr node, as at most 1 node is a literal, thus the result of the Or operation is unknown.
            return new QueryJsLogicalOrOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
        }

        public object VisitLessThan(int sourceIndex, object lhs, object rhs)
        {
            var result = new QueryJsLessThanOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
            // Comparisons may give undefined as well as a bool, so they use the helper that
            // accepts both and throws QueryJsException for anything else.
            if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
            {
                return InterpretWithLiteralBoolOrUndefinedResult(sourceIndex, result);
            }
            return result;
        }

        public object VisitGreaterThan(int sourceIndex, object lhs, object rhs)
        {
            var result = new QueryJsGreaterThanOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
            // Same two-literal rule and helper as VisitLessThan.
            if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
            {
                return InterpretWithLiteralBoolOrUndefinedResult(sourceIndex, result);
            }
            return result;
        }

        public object VisitGreaterThanOrEqual(int sourceIndex, object lhs, object rhs)
        {
            var result = new QueryJsGreaterThanOrEqualOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
            if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
            {
                return InterpretWithLiteralBoolOrUndefinedResult(sourceIndex, result);
            }
            return result;
        }

        public object VisitLessThanOrEqual(int sourceIndex, object lhs, object rhs)
        {
            var result = new QueryJsLessThanOrEqualOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
            if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
            {
                return InterpretWithLiteralBoolOrUndefinedResult(sourceIndex, result);
            }
            return result;
        }

        public object VisitGetPropertyValue(int sourceIndex, object subject, object propertyName)
        {
            // Property access on a dynamic-object node with a literal name becomes an attribute
            // read, which VisitGetAttributeValue folds when the object is top-level.
            if (subject is QueryJsGetDynamicObject &&
                propertyName is QueryJsLiteralString)
            {
                QueryJsGetDynamicObject getDynamicObjectSubject = (QueryJsGetDynamicObject)subject;
                DynamicAttributeId attributeId = GetAttributeId(getDynamicObjectSubject.ObjectTypeId, (QueryJsLiteralString)propertyName);
                if (attributeId != DynamicAttributeId.InvalidId)
                {
                    return VisitGetAttributeValue(sourceIndex, getDynamicObjectSubject.ObjectTypeId, attributeId, getDynamicObjectSubject.IsTop);
                }
            }
            // This is reached for any other subject, for a computed name, and for an unknown
            // attribute after a warning has been recorded.
            return new QueryJsGetPropertyValue(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)propertyName);
        }

        public object VisitFollowObjectReference(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId)
        {
            // Following a reference is never folded, even from the top-level object.
            return new QueryJsFollowObjectReferenceFunction(sourceIndex, (QueryJsAstNode)subject, objectTypeId);
        }

        public object VisitThrow(int sourceIndex, object message)
        {
            return new QueryJsThrowFunction(sourceIndex, (QueryJsAstNode)message);
        }

        public object VisitHyperlink(int sourceIndex, object link, object text)
        {
            return new QueryJsHyperlinkFunction(sourceIndex, (QueryJsAstNode)link, (QueryJsAstNode)text);
        }

        public object VisitVariable(int sourceIndex, string name)
        {
            // Variables stay nodes, so any expression that uses one is never fully folded.
            return new QueryJsVariable(sourceIndex, name);
        }

        public object VisitMap(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            // userFunction is called here to visit the callback body, which becomes the node's
            // function argument. The map itself is never folded, even over a literal array.
            return new QueryJsMapFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)userFunction(), parameterNames);
        }

        public object VisitReduce(int sourceIndex, string[] parameterNames, object subject, object initialValue, Func<object> userFunction)
        {
            // initialValue arrives before userFunction but goes to the constructor last; the body
            // is still visited first.
            return new QueryJsReduceFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)userFunction(), parameterNames, (QueryJsAstNode)initialValue);
        }

        public object VisitFilter(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            // Filter, sort and findIndex follow the map pattern: the callback body is visited and
            // the call is kept.
            return new QueryJsFilterFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)userFunction(), parameterNames);
        }

        public object VisitReverse(int sourceIndex, object subject)
        {
            return new QueryJsReverseFunction(sourceIndex, (QueryJsAstNode)subject);
        }

        public object VisitSort(int sourceIndex, string[] parameterNames, object subject, Func<object> compareFunction)
        {
            return new QueryJsSortFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)compareFunction(), parameterNames);
        }

        public object VisitGetRows(int sourceIndex, object subject)
        {
            return new QueryJsGetRowsFunction(sourceIndex, (QueryJsAstNode)subject);
        }

        public object VisitGenericItemObjectContext(int sourceIndex)
        {
            return new QueryJsGenericItemObjectContext(sourceIndex);
        }

        public object VisitToUpperCase(int sourceIndex, object subject)
        {
            return new QueryJsToUpperCaseFunction(sourceIndex, (QueryJsAstNode)subject);
        }

        public object VisitToLowerCase(int sourceIndex, object subject)
        {
            return new QueryJsToLowerCaseFunction(sourceIndex, (QueryJsAstNode)subject);
        }

        public object VisitTrim(int sourceIndex, object subject)
        {
            return new QueryJsTrimFunction(sourceIndex, (QueryJsAstNode)subject);
        }

        public object VisitContains(int sourceIndex, object subject, object arg)
        {
            // contains, split, join, startsWith and endsWith all take the one-item list form and
            // are never folded.
            var result = new QueryJsContainsFunction(
                                        sourceIndex,
                                        (QueryJsAstNode)subject,
                                        new List<QueryJsAstNode> { (QueryJsAstNode)arg });
            return result;
        }

        public object VisitSplit(int sourceIndex, object subject, object arg)
        {
            var result = new QueryJsSplitFunction(
                                sourceIndex,
                                (QueryJsAstNode)subject,
                                new List<QueryJsAstNode> { (QueryJsAstNode)arg });
            return result;
        }

        public object VisitJoin(int sourceIndex, object subject, object arg)
        {
            var result = new QueryJsJoinFunction(
                                sourceIndex,
                                (QueryJsAstNode)subject,
                                new List<QueryJsAstNode> { (QueryJsAstNode)arg });
            return result;
        }

        public object VisitStartsWith(int sourceIndex, object subject, object arg)
        {
            var result = new QueryJsStartsWithFunction(
                                        sourceIndex,
                                        (QueryJsAstNode)subject,
                                        new List<QueryJsAstNode> { (QueryJsAstNode)arg });
            return result;
        }

        public object VisitEndsWith(int sourceIndex, object subject, object arg)
        {
            var result = new QueryJsEndsWithFunction(
                                        sourceIndex,
                                        (QueryJsAstNode)subject,
                                        new List<QueryJsAstNode> { (QueryJsAstNode)arg });
            return result;
        }

        public object VisitGrayScale(int sourceIndex, object subject)
        {
            return new QueryJsGrayScaleFunction(sourceIndex, (QueryJsAstNode)subject);
        }

        public object VisitResize(int sourceIndex, object subject, object width, object height)
        {
            return new QueryJsResizeFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)width, (QueryJsAstNode)height);
        }

        public object VisitIncludes(int sourceIndex, object subject, object searchString, object position)
        {
            // searchString and position are passed as separate nodes here, unlike the list form
            // used by contains.
            return new QueryJsIncludesFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)searchString, (QueryJsAstNode)position);
        }

        public object VisitGetAnnotationImage(int sourceIndex, object subject)
        {
            return new QueryJsGetAnnotationImageFunction(sourceIndex, (QueryJsAstNode)subject);
        }

        public object VisitTreeToTable(int sourceIndex, object subject)
        {
            // Kept as a node; the table is built only when the tree is interpreted later.
            return new QueryJsTreeToTableFunction(sourceIndex, (QueryJsAstNode)subject);
        }

        public object VisitFindIndex(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            return new QueryJsFindIndexFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)userFunction(), parameterNames);
        }

        private QueryJsLiteralBoolean InterpretWithLiteralBoolResult(int sourceIndex, QueryJsAstNode subtree)
        {
            // The result must be a boxed bool. The cast throws for anything else, including null
            // or an undefined value.
            bool value = (bool)interpreter.Interpret(subtree);
            QueryJsLiteralBoolean result = new QueryJsLiteralBoolean(sourceIndex, value);
            return result;
        }

        private QueryJsLiteral InterpretWithLiteralBoolOrUndefinedResult(int sourceIndex, QueryJsAstNode subtree)
        {
            // Unlike the other helpers, this one returns the interpreter's undefined instance
            // itself and throws a positioned QueryJsException for any other result type.
            object value = interpreter.Interpret(subtree);
            if (value is bool)
            {
                return new QueryJsLiteralBoolean(sourceIndex, (bool)value);
            }
            if (value is QueryJsLiteralUndefined)
            {
                return (QueryJsLiteralUndefined)value;
            }
            throw new QueryJsException(sourceIndex, "Expected boolean or undefined result at " + sourceIndex);
        }

        private QueryJsLiteralNumber InterpretWithLiteralNumberResult(int sourceIndex, QueryJsAstNode subtree)
        {
            // The result must be a boxed double exactly; a boxed int or any other numeric type
            // makes the unboxing cast throw.
            double value = (double)interpreter.Interpret(subtree);
            QueryJsLiteralNumber result = new QueryJsLiteralNumber(sourceIndex, value);
            return result;
        }

        private QueryJsLiteralString InterpretWithLiteralStringResult(int sourceIndex, QueryJsAstNode subtree)
        {
            // A null result casts to a null string without error and is wrapped as it is.
            string value = (string)interpreter.Interpret(subtree);
            QueryJsLiteralString result = new QueryJsLiteralString(sourceIndex, value);
            return result;
        }

        private QueryJsLiteral InterpretWithLiteralResult(int sourceIndex, QueryJsAstNode subtree)
        {
            // The runtime value is mapped by exact type: null, or a null literal, becomes a new
            // null literal at sourceIndex, and undefined is passed through unchanged.
            object value = interpreter.Interpret(subtree);
            if (value == null || value is QueryJsLiteralNull)
            {
                return new QueryJsLiteralNull(sourceIndex);
            }

            QueryJsLiteralUndefined valueAsUndefined = value as QueryJsLiteralUndefined;
            if(valueAsUndefined != null)
            {
                return valueAsUndefined;
            }

            // An exact type comparison is used, so an int or float value is not treated as a
            // number; it falls through, like any unmatched type, to an object literal.
            Type type = value.GetType();
            if (type == typeof(string))
            {
                return new QueryJsLiteralString(sourceIndex, (string)value);
            }
            if (type == typeof(double))
            {
                return new QueryJsLiteralNumber(sourceIndex, (double)value);
            }
            if (type == typeof(bool))
            {
                return new QueryJsLiteralBoolean(sourceIndex, (bool)value);
            }
            if (type == typeof(QueryJsLiteral[]))
            {
                return new QueryJsLiteralArray(sourceIndex, (QueryJsLiteral[])value);
            }
            return new QueryJsLiteralObject(sourceIndex, value);
        }

        /// <summary>
        /// Kept separately from the interpreter so GetAttributeId can validate names while
        /// rewriting property access.
        /// </summary>
        private readonly Func<DynamicObjectTypeId, string, DynamicAttributeId> getAttributeIdFunc;
        /// <summary>
        /// This single interpreter serves every folding step and also the truthiness tests in
        /// VisitLogicalAnd and VisitLogicalOr.
        /// </summary>
        private readonly QueryJsInterpreter interpreter;
        /// <summary>
        /// Works as a set of distinct messages whose bool value is always true. It is never
        /// cleared, so warnings accumulate across Optimize calls on one instance.
        /// </summary>
        private readonly Dictionary<string, bool> warnings = new Dictionary<string, bool>();
    }
}
