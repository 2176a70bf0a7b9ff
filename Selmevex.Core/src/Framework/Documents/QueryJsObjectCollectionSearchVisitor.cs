/*
 * Finds which dynamic object type a query js script mainly reads from by walking its syntax tree
 * once with a visitor that collects type ids instead of evaluating anything. DetectObjectType
 * makes a fresh visitor, hands it to the tree's Accept and then picks a result from the collected
 * ids. Only attribute reads, non-top object lookups and the generic item context add ids, and
 * every Visit method returns an empty string as a placeholder value. Methods that receive a
 * deferred branch or callback call it once, whatever the condition or left operand would be.
 */
namespace Selmevex.Core.Framework.Documents
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Selmevex.Core.Framework.DynamicObjectModel;

    /// <summary>
    /// A visitor that walks a query js ast and determines the main object type referenced by the script.
    /// </summary>
    public class QueryJsObjectCollectionSearchVisitor : IQueryJsAstNodeVisitor
    {
        /// <summary>
        /// Used as a set: every value stored is true and only the keys matter, so meeting the same
        /// type many times still counts once. The set lives as long as one visitor, so feeding a
        /// second tree to the same instance would merge both trees' types.
        /// </summary>
        private readonly Dictionary<DynamicObjectTypeId, bool> foundObjectTypes = new Dictionary<DynamicObjectTypeId, bool>();

        /// <summary>
        /// Analyze the given ast node for the root object collection it queries.
        /// </summary>
        /// <param name="ast">The ast to test.</param>
        /// <returns>The root object type or DynamicObjectTypeId.InvalidId if there is none or none of the preferred types is among several.</returns>
        public static DynamicObjectTypeId DetectObjectType(QueryJsAstNode ast)
        {
            // A new visitor per call keeps earlier scripts' types out of this result.
            var visitor = new QueryJsObjectCollectionSearchVisitor();
            ast.Accept(visitor);
            if (visitor.FoundObjectTypesCount == 1)
            {
                // Exactly one type was seen, for example a script that reads two attributes of the
                // same type, so that type is the answer.
                return visitor.FoundObjectTypes.First();
            }
            else if (visitor.FoundObjectTypesCount <= 1)
            {
                // Reached only when nothing was recorded, because the count cannot be negative and
                // 1 is handled above; a script that touches only the workspace type ends here.
                return DynamicObjectTypeId.InvalidId;
            }
            else
            {
                // With several types, the priority is Occurrence, then ComponentOccurrence, then
                // Instance. For example, {Instance, ComponentOccurrence} yields
                // ComponentOccurrence, and {Occurrence, CustomCollection} yields Occurrence.
                if (visitor.FoundObjectTypes.Contains(StandardDynamicObjectTypes.OccurrenceType.Id))
                {
                    return StandardDynamicObjectTypes.OccurrenceType.Id;
                }
                else if (visitor.FoundObjectTypes.Contains(StandardDynamicObjectTypes.ComponentOccurrenceType.Id))
                {
                    return StandardDynamicObjectTypes.ComponentOccurrenceType.Id;
                }
                else if (visitor.FoundObjectTypes.Contains(StandardDynamicObjectTypes.InstanceType.Id))
                {
                    return StandardDynamicObjectTypes.InstanceType.Id;
                }
            }

            // Several types were seen but none of the three preferred ones, for example
            // CustomCollection together with one other type.
            return DynamicObjectTypeId.InvalidId;
        }

        /// <summary>
        /// Gets the found root object types.
        /// </summary>
        public IEnumerable<DynamicObjectTypeId> FoundObjectTypes => this.foundObjectTypes.Keys;

        /// <summary>
        /// Gets the number of found object types.
        /// </summary>
        public int FoundObjectTypesCount => this.foundObjectTypes.Count;

        /// <inheritdoc/>
        public object VisitGetAttributeValue(int sourceIndex, DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId, bool isTopLevel)
        {
            // The workspace type is never recorded, so reading one workspace attribute and one
            // occurrence attribute still gives a count of 1.
            if (objectTypeId != StandardDynamicObjectTypes.WorkspaceType.Id)
            {
                this.foundObjectTypes[objectTypeId] = true;
            }

            // The empty string is only a placeholder that parent nodes receive as argument values;
            // no method here inspects those arguments.
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitGenericItemObjectContext(int sourceIndex)
        {
            // The generic item context always records the custom collection id; if no other type
            // is seen, that id becomes the detected type.
            this.foundObjectTypes[DynamicObjectTypeId.CustomCollection] = true;
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitToUpperCase(int sourceIndex, object subject)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitToLowerCase(int sourceIndex, object subject)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitTrim(int sourceIndex, object subject)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitContains(int sourceIndex, object subject, object arg)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitSplit(int sourceIndex, object subject, object arg)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitJoin(int sourceIndex, object subject, object arg)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitStartsWith(int sourceIndex, object subject, object arg)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitEndsWith(int sourceIndex, object subject, object arg)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitGrayScale(int sourceIndex, object subject)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitResize(int sourceIndex, object subject, object width, object height)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitIncludes(int sourceIndex, object subject, object searchString, object position)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitGetAnnotationImage(int sourceIndex, object subject)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitTreeToTable(int sourceIndex, object subject)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitConcat(int sourceIndex, object subject, object arg0)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitReplace(int sourceIndex, object subject, object arg0, Func<object> getArg1, string[] parameterNames)
        {
            // getArg1 is called only so that its part of the tree is reached, and its result is
            // discarded like every other argument.
            getArg1();
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitSubstring(int sourceIndex, object subject, object arg0, object arg1)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitGetDynamicObjects(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitGetAttributeNames(int sourceIndex, DynamicObjectTypeId objectTypeId)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitGetDynamicObject(int sourceIndex, DynamicObjectTypeId objectTypeId, bool isTop)
        {
            // A top-level object lookup adds nothing; only nested lookups contribute a type.
            if (isTop)
            {
                return string.Empty;
            }
            else
            {
                // As with attribute reads, a nested lookup of the workspace type is ignored.
                if (objectTypeId != StandardDynamicObjectTypes.WorkspaceType.Id)
                {
                    this.foundObjectTypes[objectTypeId] = true;
                }

                return string.Empty;
            }
        }

        /// <inheritdoc/>
        public object VisitNull(int sourceIndex)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitNumber(int sourceIndex, double number)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitString(int sourceIndex, string text)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitBoolean(int sourceIndex, bool value)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitObject(int sourceIndex, object value)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitEmptyStatement(int sourceIndex)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitUndefined(int sourceIndex, QueryJsLiteralUndefined queryJsLiteralUndefined)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitArray(int sourceIndex, object[] arrayItems)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitRegExp(int sourceIndex, QueryJsRuntimeRegEx runtimeRegex, QueryJsRegExp regExpNode)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitExec(int sourceIndex, object subject, object arg)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitPlus(int sourceIndex, object lhs, object rhs)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitSubtract(int sourceIndex, object lhs, object rhs)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitMultiply(int sourceIndex, object lhs, object rhs)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitDivide(int sourceIndex, object lhs, object rhs)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitToString(int sourceIndex, object subject)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitToFixed(int sourceIndex, object subject, object fractionDigits)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitGroup(int sourceIndex, object group)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitGetImage(int sourceIndex, object subject, object width, object height, object backgroundRed, object backgroundGreen, object backgroundBlue, object renderMode, object pmiInFront)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitBuiltInVariable(int sourceIndex, string variableName)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitEquals(int sourceIndex, object lhs, object rhs)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitStrictEquals(int sourceIndex, object lhs, object rhs)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitNotEquals(int sourceIndex, object lhs, object rhs)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitStrictNotEquals(int sourceIndex, object lhs, object rhs)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitConditionalOperator(int sourceIndex, object condition, Func<object> getAssignmentTrue, Func<object> getAssignmentFalse, QueryJsConditionalOperator originalNode)
        {
            // Both branches are invoked, so types referenced on either side of the conditional are
            // reached regardless of the condition.
            getAssignmentTrue();
            getAssignmentFalse();
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitLogicalNotOperator(int sourceIndex, object expression)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitLogicalAnd(int sourceIndex, object lhs, Func<object> getRhsFunc)
        {
            // The right side is invoked even where a real evaluation would short-circuit on the
            // left operand.
            getRhsFunc();
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitLogicalOr(int sourceIndex, object lhs, Func<object> getRhsFunc)
        {
            // As with logical and, the right side is always invoked, whatever the left operand is.
            getRhsFunc();
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitLessThan(int sourceIndex, object lhs, object rhs)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitGreaterThan(int sourceIndex, object lhs, object rhs)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitGreaterThanOrEqual(int sourceIndex, object lhs, object rhs)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitLessThanOrEqual(int sourceIndex, object lhs, object rhs)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitGetPropertyValue(int sourceIndex, object subject, object propertyName)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitFollowObjectReference(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitThrow(int sourceIndex, object message)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitHyperlink(int sourceIndex, object link, object text)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitVariable(int sourceIndex, string name)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitMap(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            // The user function is invoked once to reach its body, not once per element, because
            // no collection is actually iterated here.
            userFunction();
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitReduce(int sourceIndex, string[] parameterNames, object subject, object initialValue, Func<object> userFunction)
        {
            // The reducer body is reached through a single call; the initial value and subject are
            // ignored.
            userFunction();
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitFilter(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            // A single call to the predicate reaches any types it references.
            userFunction();
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitReverse(int sourceIndex, object subject)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitSort(int sourceIndex, string[] parameterNames, object subject, Func<object> compareFunction)
        {
            // The compare function is called once so that types inside it are reached.
            compareFunction();
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitGetRows(int sourceIndex, object subject)
        {
            return string.Empty;
        }

        /// <inheritdoc/>
        public object VisitFindIndex(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            // As with filter, the predicate is invoked once and its result is ignored.
            userFunction();
            return string.Empty;
        }
    }
}
