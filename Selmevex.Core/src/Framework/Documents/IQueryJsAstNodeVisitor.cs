/*
 * Declares a visitor with one method per node kind of a JavaScript-like query expression tree,
 * each returning its result as object. Every method receives a sourceIndex, and most operands
 * arrive as plain object values. Some operands instead arrive as Func<object>: replacement
 * arguments, conditional branches, the right side of logical and/or, and the callbacks of map,
 * reduce, filter, findIndex and sort. With these, the implementation decides whether and when that
 * part gets evaluated.
 */
using System;
using System.Drawing;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using System.Security;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Because every method returns object, results can flow back in as the object operands of
    /// other Visit calls.
    /// </summary>
    public interface IQueryJsAstNodeVisitor
    {
        #region IDynamicObjectCollectionVisitor Members
        /// <summary>
        /// The subject is the value the call is applied to, while objectTypeId selects which
        /// dynamic object type to fetch.
        /// </summary>
        object VisitGetDynamicObjects(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId);
        object VisitGetAttributeNames(int sourceIndex, DynamicObjectTypeId objectTypeId);
        /// <summary>
        /// The isTopLevel flag lets an implementation treat a direct attribute read differently
        /// from a nested one.
        /// </summary>
        object VisitGetAttributeValue(int sourceIndex, DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId, bool isTopLevel);
        object VisitGetDynamicObject(int sourceIndex, DynamicObjectTypeId objectTypeId, bool isTop);
        object VisitConcat(int sourceIndex, object subject, object arg0);
        /// <summary>
        /// The second argument is passed as a Func&lt;object&gt;, so it is only produced if the
        /// implementation invokes it. The parameterNames array travels with that function.
        /// </summary>
        object VisitReplace(int sourceIndex, object subject, object arg0, Func<object> getArg1, string[] parameterNames);
        object VisitSubstring(int sourceIndex, object subject, object arg0, object arg1);
        #endregion
        #region Terminal nodes
        object VisitNull(int sourceIndex);
        /// <summary>
        /// Number literals arrive as double, so integer and fractional literals share one type.
        /// </summary>
        object VisitNumber(int sourceIndex, double number);
        object VisitString(int sourceIndex, string text);
        object VisitBoolean(int sourceIndex, bool value);
        object VisitObject(int sourceIndex, object value);
        object VisitEmptyStatement(int sourceIndex);
        /// <summary>
        /// The literal node itself is passed along with the index, rather than a plain value.
        /// </summary>
        object VisitUndefined(int sourceIndex, QueryJsLiteralUndefined queryJsLiteralUndefined);

        #endregion
        object VisitArray(int sourceIndex, object[] arrayItems);
        /// <summary>
        /// Both the runtime regex and the original expression node are passed, so an implementation
        /// can use either one.
        /// </summary>
        object VisitRegExp(int sourceIndex, QueryJsRuntimeRegEx runtimeRegex, QueryJsRegExp regExpNode);
        object VisitExec(int sourceIndex, object subject, object arg);
        object VisitPlus(int sourceIndex, object lhs, object rhs);
        object VisitSubtract(int sourceIndex, object lhs, object rhs);
        object VisitMultiply(int sourceIndex, object lhs, object rhs);
        object VisitDivide(int sourceIndex, object lhs, object rhs);
        object VisitToString(int sourceIndex, object subject);
        object VisitToFixed(int sourceIndex, object subject, object fractionDigits);
        object VisitGroup(int sourceIndex, object group);
        /// <summary>
        /// The background colour is passed as three separate red, green and blue operands, each as
        /// an untyped object.
        /// </summary>
        object VisitGetImage(int sourceIndex, object subject, object width, object height, object backgroundRed, object backgroundGreen, object backgroundBlue, object renderMode, object pmiInFront);

        object VisitBuiltInVariable(int sourceIndex, string variableName);
        object VisitEquals(int sourceIndex, object lhs, object rhs);
        /// <summary>
        /// Strict equality has its own method, separate from VisitEquals, so an implementation can
        /// compare values with different rules.
        /// </summary>
        object VisitStrictEquals(int sourceIndex, object lhs, object rhs);
        object VisitNotEquals(int sourceIndex, object lhs, object rhs);
        object VisitStrictNotEquals(int sourceIndex, object lhs, object rhs);
        /// <summary>
        /// Each branch is a Func&lt;object&gt;, so the branch that is not chosen need not be
        /// evaluated. The originalNode is also supplied.
        /// </summary>
        object VisitConditionalOperator(int sourceIndex, object condition,
            Func<object> getAssignmentTrue, Func<object> getAssignmentFalse, QueryJsConditionalOperator originalNode);
        object VisitLogicalNotOperator(int sourceIndex, object expression);

        /// <summary>
        /// The right side is deferred as a function, so an implementation can skip it when the left
        /// side already decides the result.
        /// </summary>
        object VisitLogicalAnd(int sourceIndex, object lhs, Func<object> getRhsFunc);

        /// <summary>
        /// Like VisitLogicalAnd, the right side is only produced if getRhsFunc is invoked.
        /// </summary>
        object VisitLogicalOr(int sourceIndex, object lhs, Func<object> getRhsFunc);
        object VisitLessThan(int sourceIndex, object lhs, object rhs);
        object VisitGreaterThan(int sourceIndex, object lhs, object rhs);
        object VisitGreaterThanOrEqual(int sourceIndex, object lhs, object rhs);
        object VisitLessThanOrEqual(int sourceIndex, object lhs, object rhs);
        #region Member properties/functions
        object VisitGetPropertyValue(int sourceIndex, object subject, object propertyName);
        object VisitFollowObjectReference(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId);
        object VisitThrow(int sourceIndex, object message);
        object VisitVariable(int sourceIndex, string name);
        /// <summary>
        /// The userFunction takes no arguments. The parameterNames array carries the callback's
        /// declared parameter names alongside it.
        /// </summary>
        object VisitMap(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction);
        /// <summary>
        /// The initialValue is an ordinary operand, while the per-element callback stays deferred.
        /// </summary>
        object VisitReduce(int sourceIndex, string[] parameterNames, object subject, object initialValue, Func<object> userFunction);
        object VisitFilter(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction);
        object VisitFindIndex(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction);
        object VisitReverse(int sourceIndex, object subject);
        /// <summary>
        /// The compareFunction is deferred in the same way as the map, filter and findIndex
        /// callbacks.
        /// </summary>
        object VisitSort(int sourceIndex, string[] parameterNames, object subject, Func<object> compareFunction);
        object VisitGetRows(int sourceIndex, object subject);
        #endregion

        object VisitGenericItemObjectContext(int sourceIndex);

        //------------------------------------------------------------------------------
        // String functions.

        //new string functions
        object VisitToUpperCase(int sourceIndex, object subject);
        object VisitToLowerCase(int sourceIndex, object subject);
        object VisitTrim(int sourceIndex, object subject);
        object VisitContains(int sourceIndex, object subject, object arg);
        object VisitSplit(int sourceIndex, object subject, object arg);
        object VisitJoin(int sourceIndex, object subject, object arg);
        object VisitStartsWith(int sourceIndex, object subject, object arg);
        object VisitEndsWith(int sourceIndex, object subject, object arg);

        //------------------------------------------------------------------------------
        // Image functions.
        object VisitGrayScale(int sourceIndex, object subject);
        object VisitResize(int sourceIndex, object subject, object width, object height);

        // string functions
        object VisitIncludes(int sourceIndex, object subject, object searchString, object position);
        object VisitGetAnnotationImage(int sourceIndex, object subject);

        object VisitTreeToTable(int sourceIndex, object subject);

        /// <summary>
        /// The link and its display text are separate operands.
        /// </summary>
        object VisitHyperlink(int sourceIndex, object link, object text);
    }
}
