/*
 * Turns a QueryJs syntax tree back into readable script text. For the nodes shown, Accept visits
 * child nodes first, so the objects passed in here are already strings this visitor returned, and
 * most methods just splice them into a JavaScript-like template. Every deferred Func argument is
 * invoked, since the text needs both branches and every callback body. The binary operator methods
 * add no parentheses, so precedence survives only through VisitGroup. Property access with a
 * quoted single-token name is rewritten to dot form with the help of QueryJsTokenizer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    public class QueryJsToStringVisitor : IQueryJsAstNodeVisitor
    {
        public object VisitConcat(int sourceIndex, object subject, object arg0)
        {
            return $"{subject}.concat({arg0})";
        }

        public object VisitReplace(int sourceIndex, object subject, object arg0, Func<object> getArg1,
            string[] parameterNames)
        {
            // A single parameter name means the replacement is a callback, printed as an arrow
            // function. With any other count, getArg1 yields the replacement value itself.
            if (parameterNames.Length == 1)
            {
                return $"{subject}.replace({arg0}, {parameterNames[0]} => {getArg1()})";
            }

            return $"{subject}.replace({arg0}, {getArg1()})";
        }

        public object VisitSubstring(int sourceIndex, object subject, object arg0, object arg1)
        {
            return $"{subject}.substring({arg0}, {arg1})";
        }

        /// <summary>
        /// The subject is not part of the output; only the type's DebugName appears, so DebugName
        /// Part gives getParts().
        /// </summary>
        public object VisitGetDynamicObjects(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId)
        {
            return "get" + objectTypeId.DebugName + "s()";
        }

        public object VisitGetAttributeNames(int sourceIndex, DynamicObjectTypeId objectTypeId)
        {
            return "get" + objectTypeId.DebugName + "AttributeNames()";
        }

        /// <summary>
        /// isTopLevel does not affect the text.
        /// </summary>
        public object VisitGetAttributeValue(int sourceIndex, DynamicObjectTypeId objectTypeId,
            DynamicAttributeId attributeId, bool isTopLevel)
        {
            return objectTypeId.DebugName + "." + attributeId.Name;
        }

        public object VisitGetDynamicObject(int sourceIndex, DynamicObjectTypeId objectTypeId, bool isTop)
        {
            // Top-level objects get a top prefix, as in topPart. Otherwise a null DebugName
            // becomes an empty string.
            if (isTop)
            {
                return "top" + objectTypeId.DebugName;
            }
            else
            {
                return objectTypeId.DebugName ?? "";
            }
        }

        public object VisitNull(int sourceIndex)
        {
            return "null";
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator whatever the machine's culture,
        /// so the output is 1.5 and never 1,5.
        /// </summary>
        public object VisitNumber(int sourceIndex, double number)
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The characters of text are inserted unchanged between double quotes.
        /// VisitGetPropertyValue relies on that leading quote to recognise a literal property name.
        /// </summary>
        public object VisitString(int sourceIndex, string text)
        {
            return "\"" + text + "\"";
        }

        public object VisitBoolean(int sourceIndex, bool value)
        {
            return value ? "true" : "false";
        }

        public object VisitObject(int sourceIndex, object value)
        {
            // Uses the value's own ToString.
            return value.ToString();
        }

        /// <summary>
        /// Renders as nothing.
        /// </summary>
        public object VisitEmptyStatement(int sourceIndex)
        {
            return "";
        }

        public object VisitUndefined(int sourceIndex, QueryJsLiteralUndefined queryJsLiteralUndefined)
        {
            return "undefined";
        }

        /// <summary>
        /// The items were already rendered by this visitor and are joined with a comma and a space.
        /// </summary>
        public object VisitArray(int sourceIndex, object[] arrayItems)
        {
            return "[" + string.Join(", ", arrayItems.Select(v => v.ToString())) + "]";
        }

        /// <summary>
        /// Regex.ToString gives back the pattern passed to the constructor. The flags are rebuilt
        /// from IsGlobal and the Regex options in g, i, m order, so pattern a+ created from
        /// modifiers "mig" prints as /a+/gim. Other modifier letters were already dropped by
        /// CreateRegex and never appear.
        /// </summary>
        public object VisitRegExp(int sourceIndex, QueryJsRuntimeRegEx runtimeRegex, QueryJsRegExp regExpNode)
        {
            return $"/{runtimeRegex.Regex}/{(runtimeRegex.IsGlobal ? "g" : "")}" +
                $"{((runtimeRegex.Regex.Options & RegexOptions.IgnoreCase) == RegexOptions.IgnoreCase ? "i" : "")}" +
                $"{((runtimeRegex.Regex.Options & RegexOptions.Multiline) == RegexOptions.Multiline ? "m" : "")}";
        }

        public object VisitExec(int sourceIndex, object subject, object arg)
        {
            return $"{subject}.exec({arg})";
        }

        public object VisitPlus(int sourceIndex, object lhs, object rhs)
        {
            return $"{lhs} + {rhs}";
        }

        public object VisitSubtract(int sourceIndex, object lhs, object rhs)
        {
            return $"{lhs} - {rhs}";
        }

        public object VisitMultiply(int sourceIndex, object lhs, object rhs)
        {
            return $"{lhs} * {rhs}";
        }

        public object VisitDivide(int sourceIndex, object lhs, object rhs)
        {
            return $"{lhs} / {rhs}";
        }

        public object VisitToString(int sourceIndex, object subject)
        {
            return $"{subject}.toString()";
        }

        public object VisitToFixed(int sourceIndex, object subject, object fractionDigits)
        {
            return $"{subject}.toFixed({fractionDigits})";
        }

        /// <summary>
        /// The operator methods add no parentheses of their own, so this is where grouping from the
        /// source is kept, as in (a + b) * c.
        /// </summary>
        public object VisitGroup(int sourceIndex, object group)
        {
            return $"({group})";
        }

        public object VisitGetImage(int sourceIndex, object subject, object width, object height, object backgroundRed, object backgroundGreen, object backgroundBlue, object renderMode, object pmiInFront)
        {
            return $"{subject}.getImage({width}, {height}, {backgroundRed}, {backgroundGreen}, {backgroundBlue}, {renderMode},  {pmiInFront})";
        }

        /// <summary>
        /// Built-in names are printed exactly as written.
        /// </summary>
        public object VisitBuiltInVariable(int sourceIndex, string variableName)
        {
            return variableName;
        }
        public object VisitEquals(int sourceIndex, object lhs, object rhs)
        {
            return $"{lhs} == {rhs}";
        }

        public object VisitStrictEquals(int sourceIndex, object lhs, object rhs)
        {
            return $"{lhs} === {rhs}";
        }

        public object VisitNotEquals(int sourceIndex, object lhs, object rhs)
        {
            return $"{lhs} != {rhs}";
        }

        public object VisitStrictNotEquals(int sourceIndex, object lhs, object rhs)
        {
            return $"{lhs} !== {rhs}";
        }

        /// <summary>
        /// Both branch delegates are called, because the text shows each branch.
        /// </summary>
        public object VisitConditionalOperator(int sourceIndex, object condition, Func<object> getAssignmentTrue, Func<object> getAssignmentFalse, QueryJsConditionalOperator originalNode)
        {
            return $"{condition} ? {getAssignmentTrue()} : {getAssignmentFalse()}";
        }

        public object VisitLogicalNotOperator(int sourceIndex, object expression)
        {
            return $"!{expression}";
        }


        /// <summary>
        /// The right-hand delegate is always called here: printing needs it even where evaluation
        /// could skip it.
        /// </summary>
        public object VisitLogicalAnd(int sourceIndex, object lhs, Func<object> getRhsFunc)
        {
            return $"{lhs} && {getRhsFunc()}";
        }


        /// <summary>
        /// As with &amp;&amp;, both sides are rendered.
        /// </summary>
        public object VisitLogicalOr(int sourceIndex, object lhs, Func<object> getRhsFunc)
        {
            return $"{lhs} || {getRhsFunc()}";
        }


        public object VisitLessThan(int sourceIndex, object lhs, object rhs)
        {
            return $"{lhs} < {rhs}";
        }


        public object VisitGreaterThan(int sourceIndex, object lhs, object rhs)
        {
            return $"{lhs} > {rhs}";
        }


        public object VisitGreaterThanOrEqual(int sourceIndex, object lhs, object rhs)
        {
            return $"{lhs} >= {rhs}";
        }


        public object VisitLessThanOrEqual(int sourceIndex, object lhs, object rhs)
        {
            return $"{lhs} <= {rhs}";
        }

        public object VisitGetPropertyValue(int sourceIndex, object subject, object propertyName)
        {
            // If it's a literal string use the "." format since we aren't concerned about encoding funny characters.
            if (propertyName is string)
            {
                string propertyNameString = (string) propertyName;
                // Only a quoted name qualifies for dot form. A bare result such as a variable name
                // x stays in bracket form as subject[x].
                if (propertyNameString.StartsWith("\"") || propertyNameString.StartsWith("'"))
                {
                    // A length above 2 means at least one character lies between the quotes; an
                    // empty "" falls through to bracket form.
                    if (propertyNameString.Length > 2)
                    {
                        // A fresh tokenizer is used because a tokenizer keeps appending to its own
                        // token list across calls.
                        QueryJsTokenizer tokenizer = new QueryJsTokenizer();
                        List<QueryJsToken> tokens =
                            tokenizer.Tokenize(propertyNameString.Substring(1, propertyNameString.Length - 2));
                        // One token means the name has no whitespace or special characters. "name"
                        // gives subject.name, while "first name" (two tokens) or "a.b" (three
                        // tokens) keep the quoted bracket form.
                        if (tokens.Count == 1)
                        {
                            return $"{subject}.{tokens[0]}";
                        }
                    }
                }
            }

            return $"{subject}[{propertyName}]";
        }

        /// <summary>
        /// Rendered as a getter named after the target type's DebugName, as in item.getPart().
        /// </summary>
        public object VisitFollowObjectReference(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId)
        {
            return $"{subject}.get{objectTypeId.DebugName}()";
        }

        public object VisitThrow(int sourceIndex, object message)
        {
            return $"throw({message})";
        }

        public object VisitVariable(int sourceIndex, string name)
        {
            return name;
        }

        public object VisitMap(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            // A single parameter is printed bare and any other count in parentheses, so zero
            // parameters give () => body.
            if (parameterNames.Length == 1)
            {
                return $"{subject}.map({parameterNames[0]} => {userFunction()})";
            }
            else
            {
                return $"{subject}.map(({string.Join(", ", parameterNames)}) => {userFunction()})";
            }
        }


        public object VisitReduce(int sourceIndex, string[] parameterNames, object subject, object initialValue,
            Func<object> userFunction)
        {
            // Parameters are always parenthesised, and the initial value is printed after the
            // arrow function.
            return $"{subject}.reduce(({string.Join(", ", parameterNames)}) => {userFunction()}, {initialValue})";
        }


        public object VisitFilter(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            // Same bare-or-parenthesised parameter rule as VisitMap.
            if (parameterNames.Length == 1)
            {
                return $"{subject}.filter({parameterNames[0]} => {userFunction()})";
            }
            else
            {
                return $"{subject}.filter(({string.Join(", ", parameterNames)}) => {userFunction()})";
            }
        }

        public object VisitReverse(int sourceIndex, object subject)
        {
            return $"{subject}.reverse()";
        }

        public object VisitSort(int sourceIndex, string[] parameterNames, object subject, Func<object> compareFunction)
        {
            // The comparator's parameters are always parenthesised.
            return $"{subject}.sort(({string.Join(", ", parameterNames)}) => {compareFunction()})";
        }

        public object VisitGetRows(int sourceIndex, object subject)
        {
            return $"{subject}.getRows()";
        }

        public object VisitGenericItemObjectContext(int sourceIndex)
        {
            // Always prints the fixed word item.
            return "item";
        }

        public object VisitToUpperCase(int sourceIndex, object subject)
        {
            return $"{subject}.toUpperCase()";
        }

        public object VisitToLowerCase(int sourceIndex, object subject)
        {
            return $"{subject}.toLowerCase()";
        }

        public object VisitTrim(int sourceIndex, object subject)
        {
            return $"{subject}.trim()";
        }

        public object VisitContains(int sourceIndex, object subject, object arg)
        {
            return $"{subject}.contains({arg})";
        }

        public object VisitSplit(int sourceIndex, object subject, object arg)
        {
            return $"{subject}.split({arg})";
        }

        public object VisitJoin(int sourceIndex, object subject, object arg)
        {
            return $"{subject}.join({arg})";
        }

        public object VisitStartsWith(int sourceIndex, object subject, object arg)
        {
            return $"{subject}.startsWith({arg})";
        }

        public object VisitEndsWith(int sourceIndex, object subject, object arg)
        {
            return $"{subject}.endsWith({arg})";
        }

        public object VisitGrayScale(int sourceIndex, object subject)
        {
            return $"{subject}.grayScale()";
        }

        public object VisitResize(int sourceIndex, object subject, object width, object height)
        {
            return $"{subject}.resize({width}, {height})";
        }

        public object VisitIncludes(int sourceIndex, object subject, object searchString, object position)
        {
            // Both arguments are always printed, so the position argument appears even when the
            // source gave none.
            return $"{subject}.includes({searchString}, {position})";
        }

        public object VisitGetAnnotationImage(int sourceIndex, object subject)
        {
            return $"{subject}.getAnnotationImage()";
        }

        public object VisitTreeToTable(int sourceIndex, object subject)
        {
            return $"{subject}.treeToTable()";
        }

        public object VisitFindIndex(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            // Same bare-or-parenthesised parameter rule as VisitMap.
            if (parameterNames.Length == 1)
            {
                return $"{subject}.findIndex({parameterNames[0]} => {userFunction()})";
            }
            else
            {
                return $"{subject}.findIndex(({string.Join(", ", parameterNames)}) => {userFunction()})";
            }
        }

        public object VisitHyperlink(int sourceIndex, object link, object text)
        {
            // Printed as a call to link with the target first and the display text second.
            return $"link({link}, {text})";
        }
    }
}
