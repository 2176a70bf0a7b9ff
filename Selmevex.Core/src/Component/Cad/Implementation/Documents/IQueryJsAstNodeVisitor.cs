/*
 * Visitor contract for walking a QueryJs syntax tree. Each method takes an int sourceIndex first
 * and returns an object, so one implementation can evaluate, translate or check the tree as it
 * likes. Most operands arrive as ready-made object values. Some arguments are Func<object>
 * delegates instead: the conditional operator branches, the right side of logical and/or, the
 * second replace argument, and the user functions of map, reduce, filter, findIndex and sort. The
 * implementation decides whether and when to invoke those, so a skipped branch or operand is never
 * computed. Some node types also pass the node itself, such as the regex, conditional and
 * undefined nodes.
 */
using System;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
  public interface IQueryJsAstNodeVisitor
  {
    /// <summary>
    /// The subject is the value the object lookup is applied to, and objectTypeId selects which
    /// dynamic object type to fetch.
    /// </summary>
    object VisitGetDynamicObjects(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId);

    object VisitGetAttributeNames(int sourceIndex, DynamicObjectTypeId objectTypeId);

    /// <summary>
    /// isTopLevel separates an attribute read at the top of an expression from one read through a
    /// subject.
    /// </summary>
    object VisitGetAttributeValue(int sourceIndex, DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId, bool isTopLevel);

    object VisitGetDynamicObject(int sourceIndex, DynamicObjectTypeId objectTypeId, bool isTop);

    object VisitConcat(int sourceIndex, object subject, object arg0);

    /// <summary>
    /// The second argument comes as a delegate together with parameterNames, so a replacer function
    /// can be run once per match with its parameters bound.
    /// </summary>
    object VisitReplace(int sourceIndex, object subject, object arg0, Func<object> getArg1, string[] parameterNames);

    object VisitSubstring(int sourceIndex, object subject, object arg0, object arg1);

    object VisitNull(int sourceIndex);

    object VisitNumber(int sourceIndex, double number);

    object VisitString(int sourceIndex, string text);

    object VisitBoolean(int sourceIndex, bool value);

    object VisitObject(int sourceIndex, object value);

    object VisitEmptyStatement(int sourceIndex);

    object VisitUndefined(int sourceIndex, QueryJsLiteralUndefined queryJsLiteralUndefined);

    object VisitArray(int sourceIndex, object[] arrayItems);

    object VisitRegExp(int sourceIndex, QueryJsRuntimeRegEx runtimeRegex, QueryJsRegExp regExpNode);

    object VisitExec(int sourceIndex, object subject, object arg);

    object VisitPlus(int sourceIndex, object lhs, object rhs);

    object VisitSubtract(int sourceIndex, object lhs, object rhs);

    object VisitMultiply(int sourceIndex, object lhs, object rhs);

    object VisitDivide(int sourceIndex, object lhs, object rhs);

    object VisitToString(int sourceIndex, object subject);

    object VisitToFixed(int sourceIndex, object subject, object fractionDigits);

    object VisitGroup(int sourceIndex, object group);

    object VisitGetImage(int sourceIndex, object subject, object width, object height, object backgroundRed, object backgroundGreen, object backgroundBlue);

    object VisitBuiltInVariable(int sourceIndex, string variableName);

    object VisitEquals(int sourceIndex, object lhs, object rhs);

    object VisitStrictEquals(int sourceIndex, object lhs, object rhs);

    object VisitNotEquals(int sourceIndex, object lhs, object rhs);

    object VisitStrictNotEquals(int sourceIndex, object lhs, object rhs);

    /// <summary>
    /// getAssignmentTrue and getAssignmentFalse are delegates, so only the chosen branch needs to
    /// be invoked; originalNode gives access to the node itself.
    /// </summary>
    object VisitConditionalOperator(int sourceIndex, object condition, Func<object> getAssignmentTrue, Func<object> getAssignmentFalse, QueryJsConditionalOperator originalNode);

    object VisitLogicalNotOperator(int sourceIndex, object expression);

    /// <summary>
    /// The right side is a delegate, so it can be skipped when lhs alone decides the result, as
    /// with a falsy lhs here.
    /// </summary>
    object VisitLogicalAnd(int sourceIndex, object lhs, Func<object> getRhsFunc);

    /// <summary>
    /// Same shape as VisitLogicalAnd; a truthy lhs can make invoking getRhsFunc unnecessary.
    /// </summary>
    object VisitLogicalOr(int sourceIndex, object lhs, Func<object> getRhsFunc);

    object VisitLessThan(int sourceIndex, object lhs, object rhs);

    object VisitGreaterThan(int sourceIndex, object lhs, object rhs);

    object VisitGreaterThanOrEqual(int sourceIndex, object lhs, object rhs);

    object VisitLessThanOrEqual(int sourceIndex, object lhs, object rhs);

    object VisitGetPropertyValue(int sourceIndex, object subject, object propertyName);

    object VisitFollowObjectReference(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId);

    object VisitThrow(int sourceIndex, object message);

    object VisitVariable(int sourceIndex, string name);

    /// <summary>
    /// parameterNames name the callback's parameters, and userFunction is invoked once per element
    /// after they are bound.
    /// </summary>
    object VisitMap(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction);

    /// <summary>
    /// initialValue seeds the accumulator that is passed to userFunction along with each element.
    /// </summary>
    object VisitReduce(int sourceIndex, string[] parameterNames, object subject, object initialValue, Func<object> userFunction);

    object VisitFilter(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction);

    object VisitFindIndex(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction);

    object VisitReverse(int sourceIndex, object subject);

    /// <summary>
    /// compareFunction is invoked per comparison, with its two operands bound to parameterNames.
    /// </summary>
    object VisitSort(int sourceIndex, string[] parameterNames, object subject, Func<object> compareFunction);

    object VisitGetRows(int sourceIndex, object subject);

    object VisitGenericItemObjectContext(int sourceIndex);

    object VisitToUpperCase(int sourceIndex, object subject);

    object VisitToLowerCase(int sourceIndex, object subject);

    object VisitGrayScale(int sourceIndex, object subject);

    object VisitResize(int sourceIndex, object subject, object width, object height);

    object VisitIncludes(int sourceIndex, object subject, object searchString, object position);

    object VisitGetAnnotationImage(int sourceIndex, object subject);

    object VisitTreeToTable(int sourceIndex, object subject);
  }
}
