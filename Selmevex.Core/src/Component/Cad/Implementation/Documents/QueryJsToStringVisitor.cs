/*
 * Renders a query expression tree back to JavaScript-like source text. Nodes such as
 * QueryJsGetPropertyValue visit their children first and pass the already rendered strings in, so
 * each method only formats its own construct around them. Deferred parts such as conditional
 * branches, right-hand operands and lambda bodies arrive as Func delegates, which this visitor
 * invokes in every case so the whole tree is printed. Source indexes are not used in any of the
 * output.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;

using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class QueryJsToStringVisitor : IQueryJsAstNodeVisitor
    {
        public object VisitConcat(int sourceIndex, object subject, object arg0)
        {
            // Only one argument is printed; for example, subject "a" and argument "b" give
            // "a".concat("b").
            return string.Format("{0}.concat({1})", subject, arg0);
        }

        public object VisitReplace(int sourceIndex, object subject, object arg0, Func<object> getArg1, [NotNull] string[] parameterNames)
        {
            // With exactly one parameter name the second argument is shown as an arrow function,
            // e.g. s.replace(/x/g, m => m.toUpperCase()); with zero or several names the names are
            // dropped and the second argument is printed alone.
            if (parameterNames.Length == 1)
                return string.Format("{0}.replace({1}, {2} => {3})", subject, arg0, parameterNames[0], getArg1());

            return string.Format("{0}.replace({1}, {2})", subject, arg0, getArg1());
        }

        public object VisitSubstring(int sourceIndex, object subject, object arg0, object arg1)
        {
            return string.Format("{0}.substring({1}, {2})", subject, arg0, arg1);
        }

        public object VisitGetDynamicObjects(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId)
        {
            // The subject is not printed; the text is get, the type's DebugName and s(), so a
            // DebugName of Part gives getParts().
            return string.Format("get{0}s()", objectTypeId.DebugName);
        }

        public object VisitGetAttributeNames(int sourceIndex, DynamicObjectTypeId objectTypeId)
        {
            // Built from the DebugName the same way, so Part gives getPartAttributeNames().
            return string.Format("get{0}AttributeNames()", objectTypeId.DebugName);
        }

        public object VisitGetAttributeValue(int sourceIndex, DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId, bool isTopLevel)
        {
            // Prints the type and attribute names joined by a dot, e.g. Part.Width; isTopLevel
            // does not change the text, unlike the top flag in VisitGetDynamicObject.
            return string.Format("{0}.{1}", objectTypeId.DebugName, attributeId.Name);
        }

        public object VisitGetDynamicObject(int sourceIndex, DynamicObjectTypeId objectTypeId, bool isTop)
        {
            // A top object gets the prefix top, so DebugName Part gives topPart, and otherwise
            // plain Part.
            if (isTop)
                return string.Format("top{0}", objectTypeId.DebugName);
            return string.Format("{0}", objectTypeId.DebugName);
        }

        public object VisitNull(int sourceIndex)
        {
            return "null";
        }

        public object VisitNumber(int sourceIndex, double number)
        {
            // Invariant culture keeps the dot as decimal separator under any current culture, so
            // 1.5 never prints as 1,5.
            return number.ToString(CultureInfo.InvariantCulture);
        }

        public object VisitString(int sourceIndex, string text)
        {
            // The surrounding double quotes are what VisitGetPropertyValue looks for when choosing
            // dot notation.
            return "\"" + text + "\"";
        }

        public object VisitBoolean(int sourceIndex, bool value)
        {
            return value ? "true" : "false";
        }

        public object VisitObject(int sourceIndex, object value)
        {
            return value.ToString();
        }

        public object VisitEmptyStatement(int sourceIndex)
        {
            return "";
        }

        public object VisitUndefined(int sourceIndex, [NotNull] QueryJsLiteralUndefined queryJsLiteralUndefined)
        {
            // The undefined node itself is not inspected; the text is fixed.
            return "undefined";
        }

        public object VisitArray(int sourceIndex, object[] arrayItems)
        {
            // Items arrive already rendered and are joined with a comma and a space, e.g. [1, 2];
            // an empty array prints as [].
            return "[" + string.Join(", ", arrayItems.Select(v => v.ToString())) + "]";
        }

        public object VisitRegExp(int sourceIndex, [NotNull] QueryJsRuntimeRegEx runtimeRegex, [NotNull] QueryJsRegExp regExpNode)
        {
            // Regex.ToString gives back the pattern, and the flags are rebuilt in g, i, m order
            // from the wrapper's global flag and the Regex options, so modifiers "mig" print as
            // /p/gim; ECMAScript and Compiled are never shown.
            return string.Format("/{0}/{1}{2}{3}", runtimeRegex.Regex, runtimeRegex.IsGlobal ? "g" : "", (runtimeRegex.Regex.Options & RegexOptions.IgnoreCase) == RegexOptions.IgnoreCase ? "i" : "", (runtimeRegex.Regex.Options & RegexOptions.Multiline) == RegexOptions.Multiline ? "m" : "");
        }

        public object VisitExec(int sourceIndex, object subject, object arg)
        {
            return string.Format("{0}.exec({1})", subject, arg);
        }

        public object VisitPlus(int sourceIndex, object lhs, object rhs)
        {
            return string.Format("{0} + {1}", lhs, rhs);
        }

        public object VisitSubtract(int sourceIndex, object lhs, object rhs)
        {
            return string.Format("{0} - {1}", lhs, rhs);
        }

        public object VisitMultiply(int sourceIndex, object lhs, object rhs)
        {
            return string.Format("{0} * {1}", lhs, rhs);
        }

        public object VisitDivide(int sourceIndex, object lhs, object rhs)
        {
            return string.Format("{0} / {1}", lhs, rhs);
        }

        public object VisitToString(int sourceIndex, object subject)
        {
            return string.Format("{0}.toString()", subject);
        }

        public object VisitToFixed(int sourceIndex, object subject, object fractionDigits)
        {
            return string.Format("{0}.toFixed({1})", subject, fractionDigits);
        }

        public object VisitGroup(int sourceIndex, object group)
        {
            // Parentheses come only from group nodes; the binary operator methods add none, so
            // precedence in the output depends on these nodes.
            return string.Format("({0})", group);
        }

        public object VisitGetImage(int sourceIndex, object subject, object width, object height, object backgroundRed, object backgroundGreen, object backgroundBlue)
        {
            // Arguments print in the order width, height, then the red, green and blue background
            // values.
            return string.Format("{0}.getImage({1}, {2}, {3}, {4}, {5})", subject, width, height, backgroundRed, backgroundGreen, backgroundBlue);
        }

        public object VisitBuiltInVariable(int sourceIndex, [NotNull] string variableName)
        {
            return variableName;
        }

        public object VisitEquals(int sourceIndex, object lhs, object rhs)
        {
            return string.Format("{0} == {1}", lhs, rhs);
        }

        public object VisitStrictEquals(int sourceIndex, object lhs, object rhs)
        {
            return string.Format("{0} === {1}", lhs, rhs);
        }

        public object VisitNotEquals(int sourceIndex, object lhs, object rhs)
        {
            return string.Format("{0} != {1}", lhs, rhs);
        }

        public object VisitStrictNotEquals(int sourceIndex, object lhs, object rhs)
        {
            return string.Format("{0} !== {1}", lhs, rhs);
        }

        public object VisitConditionalOperator(int sourceIndex, object condition, Func<object> getAssignmentTrue, Func<object> getAssignmentFalse, [NotNull] QueryJsConditionalOperator originalNode) 
        {
            // Both branch delegates are invoked, true branch first, because the text shows both
            // sides.
            return string.Format("{0} ? {1} : {2}", condition, getAssignmentTrue(), getAssignmentFalse());
        }

        public object VisitLogicalNotOperator(int sourceIndex, object expression) 
        {
            return string.Format("!{0}", expression);
        }

        public object VisitLogicalAnd(int sourceIndex, object lhs, Func<object> getRhsFunc)
        {
            // The right-hand delegate is invoked unconditionally, since both operands must appear
            // in the text; VisitLogicalOr does the same.
            return string.Format("{0} && {1}", lhs, getRhsFunc());
        }

        public object VisitLogicalOr(int sourceIndex, object lhs, Func<object> getRhsFunc)
        {
            return string.Format("{0} || {1}", lhs, getRhsFunc());
        }

        public object VisitLessThan(int sourceIndex, object lhs, object rhs)
        {
            return string.Format("{0} < {1}", lhs, rhs);
        }

        public object VisitGreaterThan(int sourceIndex, object lhs, object rhs)
        {
            return string.Format("{0} > {1}", lhs, rhs);
        }

        public object VisitGreaterThanOrEqual(int sourceIndex, object lhs, object rhs)
        {
            return string.Format("{0} >= {1}", lhs, rhs);
        }

        public object VisitLessThanOrEqual(int sourceIndex, object lhs, object rhs)
        {
            return string.Format("{0} <= {1}", lhs, rhs);
        }

        public object VisitGetPropertyValue(int sourceIndex, object subject, object propertyName)
        {
            // Rendered names arrive as text, so only a name whose text starts with a double or
            // single quote, as VisitString produces, can take dot notation; numbers and other
            // expressions fall through to brackets, e.g. s[0].
            if (propertyName is string) {
                string propertyNameString = (string) propertyName;
                if (propertyNameString.StartsWith("\"") || propertyNameString.StartsWith("'")) {
                    // A length above 2 leaves an empty literal as s[""]; the first and last
                    // characters are cut off and the rest is run through the query tokenizer.
                    if (propertyNameString.Length > 2) {
                        var namePieces = new QueryJsTokenizer().Tokenize(propertyNameString.Substring(1, propertyNameString.Length - 2));
                        // A single token can stand after a dot, and its ToString gives the token
                        // text, so "width" prints as s.width; any other count keeps the bracket
                        // form.
                        if (namePieces.Count == 1) {
                            return string.Format("{0}.{1}", subject, namePieces[0]);
                        }
                    }
                }
            }

            return string.Format("{0}[{1}]", subject, propertyName);
        }

        public object VisitFollowObjectReference(int sourceIndex, object subject, [NotNull] DynamicObjectTypeId objectTypeId)
        {
            // Shown as a getter call on the subject, so DebugName Part gives s.getPart().
            return string.Format("{0}.get{1}()", subject, objectTypeId.DebugName);
        }

        public object VisitThrow(int sourceIndex, object message)
        {
            return string.Format("throw({0})", message);
        }

        public object VisitVariable(int sourceIndex, [NotNull] string name)
        {
            return name;
        }

        public object VisitMap(int sourceIndex, [NotNull] string[] parameterNames, object subject, [NotNull] Func<object> userFunction)
        {
            // One parameter prints bare as x => body; zero or several are joined inside
            // parentheses, e.g. () => body or (x, i) => body.
            if (parameterNames.Length == 1)
                return string.Format("{0}.map({1} => {2})", subject, parameterNames[0], userFunction());
         
            return string.Format("{0}.map(({1}) => {2})", subject, string.Join(", ", parameterNames), userFunction());
        }

        public object VisitReduce(int sourceIndex, [NotNull] string[] parameterNames, object subject, object initialValue, [NotNull] Func<object> userFunction)
        {
            // Always parenthesised even for one name, with the initial value printed after the
            // lambda, e.g. s.reduce((a, x) => a + x, 0).
            return string.Format("{0}.reduce(({1}) => {2}, {3})", subject, string.Join(", ", parameterNames), userFunction(), initialValue);
        }

        public object VisitFilter(int sourceIndex, [NotNull] string[] parameterNames, object subject, [NotNull] Func<object> userFunction)
        {
            // Same parameter rule as VisitMap.
            if (parameterNames.Length == 1)
                return string.Format("{0}.filter({1} => {2})", subject, parameterNames[0], userFunction());
            
            return string.Format("{0}.filter(({1}) => {2})", subject, string.Join(", ", parameterNames), userFunction());
        }

        public object VisitReverse(int sourceIndex, object subject)
        {
            return string.Format("{0}.reverse()", subject);
        }

        public object VisitSort(int sourceIndex, [NotNull] string[] parameterNames, object subject, [NotNull] Func<object> compareFunction)
        {
            // Always uses a parenthesised parameter list, unlike map, filter and findIndex.
            return string.Format("{0}.sort(({1}) => {2})", subject, string.Join(", ", parameterNames), compareFunction());
        }

        public object VisitGetRows(int sourceIndex, object subject)
        {
            return string.Format("{0}.getRows()", subject);
        }

        public object VisitGenericItemObjectContext(int sourceIndex)
        {
            // The generic item context always renders as the name item.
            return "item";
        }

        public object VisitToUpperCase(int sourceIndex, object subject)
        {
            return string.Format("{0}.toUpperCase()", subject);
        }

        public object VisitToLowerCase(int sourceIndex, object subject)
        {
            return string.Format("{0}.toLowerCase()", subject);
        }

        public object VisitGrayScale(int sourceIndex, object subject) 
        {
            return string.Format("{0}.grayScale()", subject);
        }

        public object VisitResize(int sourceIndex, object subject, object width, object height) 
        {
            return string.Format("{0}.resize({1}, {2})", subject, width, height);
        }

        public object VisitIncludes(int sourceIndex, object subject, object searchString, object position)
        {
            // Both searchString and position are printed, so the call always shows two arguments.
            return string.Format("{0}.includes({1}, {2})", subject, searchString, position);
        }

        public object VisitGetAnnotationImage(int sourceIndex, object subject)
        {
            return string.Format("{0}.getAnnotationImage()", subject);
        }

        public object VisitTreeToTable(int sourceIndex, object subject)
        {
            return string.Format("{0}.treeToTable()", subject);
        }

        public object VisitFindIndex(int sourceIndex, [NotNull] string[] parameterNames, object subject, [NotNull] Func<object> userFunction)
        {
            // Same parameter rule as VisitMap.
            if (parameterNames.Length == 1)
                return string.Format("{0}.findIndex({1} => {2})", subject, parameterNames[0], userFunction());
         
            return string.Format("{0}.findIndex(({1}) => {2})", subject, string.Join(", ", parameterNames), userFunction());
        }
    }
}
