using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Provides methods to evaluate QueryJs AST nodes.
    /// </summary>
    public class QueryJsInterpreter : IQueryJsAstNodeVisitor
    {
        // Delegates for all the methods that require context to perform.
        private readonly Func<DynamicObjectTypeId, string, DynamicAttributeId> getAttributeIdFunc;
        private readonly Func<IDynamicObject, DynamicAttributeId, object> getAttributeValueFunc;
        private readonly Func<DynamicObjectTypeId, IDynamicObject> getTopLevelObjectFunc;
        private readonly Func<IDynamicObject, int, int, int, int, int, RenderMode, bool?, Bitmap> generateImageFunc;
        private readonly Func<DynamicObjectTypeId, IEnumerable<IDynamicObject>> getObjectCollectionFunc;
        private readonly Func<DynamicObjectTypeId, string[]> getAttributeNamesFunc;
        private readonly Func<ICadGdtAnnotation, Bitmap> generateAnnotationImageFunc;

        /// <summary>
        /// Stores the set of types that the end result of an Interpret action must be in.
        /// </summary>
        private readonly Dictionary<Type, bool> allowedReturnTypes = new Dictionary<Type, bool>();
        private bool allowAnyReturnType;
        private readonly Dictionary<string, bool> warnings = new Dictionary<string, bool>();
        private readonly Stack<Dictionary<string, object>> stack = new Stack<Dictionary<string, object>>();
        private const string ObjectPrimitiveString = "[object Object]";

        /// <summary>
        /// A string value that illustration images rendered in an ILCollection should be tagged with.
        /// </summary>
        public const string IllustrationTag = "Illustration";

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryJsInterpreter"/> class.
        /// </summary>
        /// <param name="getAttributeIdFunc">A delegate with 2 parameters, objectType and attributeName, which returns the correct attribute ID for the given object type and attribute name.</param>
        /// <param name="getAttributeValueFunc">A delegate with 2 parameters, an IDynamicObject and an attribute ID, which returns the value of the corresponding attribute.</param>
        /// <param name="generateImageFunc">A delegate with 8 parameters: a DynamicObject, a width, a height, a background color RGB triplet, an image rendering mode, and an optional PMI in front flag, that returns a bitmap rendering conforming to the parameters. Can be null if images are not supported.</param>
        /// <param name="getTopLevelObjectFunc">A delegate with 1 parameter: a DynamicObjectTypeId that returns an IDynamicObject.</param>
        /// <param name="getObjectCollectionFunc">A delegate with 1 parameter: a DynamicObjectTypeId, which returns an enumerable of IDynamicObjects.</param>
        /// <param name="getAttributeNamesFunc">A delegate with 1 parameter: a DynamicObjectTypeId that returns an enumerable of attribute names.</param>
        /// <param name="generateAnnotationImageFunc">A delegate with 1 parameter: an ICadGdtAnnotation that returns an image of the annotation. Can be null if this operation is not supported.</param>
        public QueryJsInterpreter(Func<DynamicObjectTypeId, string, DynamicAttributeId> getAttributeIdFunc, 
            Func<IDynamicObject, DynamicAttributeId, object> getAttributeValueFunc,
            Func<IDynamicObject, int, int, int, int, int, RenderMode, bool?, Bitmap> generateImageFunc,
            Func<DynamicObjectTypeId, IDynamicObject> getTopLevelObjectFunc,
            Func<DynamicObjectTypeId, IEnumerable<IDynamicObject>> getObjectCollectionFunc,
            Func<DynamicObjectTypeId, string[]> getAttributeNamesFunc,
            Func<ICadGdtAnnotation, Bitmap> generateAnnotationImageFunc)
        {
            this.TrackUndefinedOutput = true;

            this.getAttributeIdFunc = getAttributeIdFunc;
            this.getAttributeValueFunc = getAttributeValueFunc;
            this.generateImageFunc = generateImageFunc;
            this.getObjectCollectionFunc = getObjectCollectionFunc;
            this.getAttributeNamesFunc = getAttributeNamesFunc;
            this.generateAnnotationImageFunc = generateAnnotationImageFunc;
            this.getTopLevelObjectFunc = getTopLevelObjectFunc;
        }

        /// <summary>
        /// Specify a set of acceptable types for the result of the next invocation of Interpret.
        /// </summary>
        /// <param name="types">An array of acceptable types for the next call to Interpret.</param>
        public void SetAllowedReturnTypes(params Type[] types)
        {
            // The previous set is replaced. A type listed twice makes Dictionary.Add throw
            // ArgumentException.
            allowAnyReturnType = false;
            allowedReturnTypes.Clear();

            foreach (Type type in types)
            {
                allowedReturnTypes.Add(type, true);
            }
        }

        /// <summary>
        /// Tells the interpreter to allow any return type.
        /// </summary>
        public void AllowAnyReturnType()
        {
            allowedReturnTypes.Clear();
            allowAnyReturnType = true;
        }

        /// <summary>
        /// Interpret the supplied statement in the given context. 
        /// </summary>
        /// <param name="statement">An QueryJS AST node.</param>
        /// <returns>The result of the operation.</returns>
        public object Interpret(QueryJsAstNode statement)
        {
            // Interpret is the single entry point; the checks below apply only to the final
            // result, not to intermediate values.
            object result = statement.Accept(this);

            // Once set, this flag is never cleared by this class, so it records whether any call
            // so far produced undefined.
            if (result is QueryJsLiteralUndefined && TrackUndefinedOutput)
            {
                HadUndefinedValueOutput = true;
            }

            // With any return type allowed, the result is returned without conversion.
            if (allowAnyReturnType)
            {
                return result;
            }

            // Null passes only if some allowed type is a reference type. Otherwise the conversions
            // below turn it into "null", false or 0.
            if (result == null)
            {
                if (allowedReturnTypes.Any(t => !t.Key.IsValueType))
                {
                    // There is at least one acceptable type that is a reference type (thus supporting null).  Return null.
                    return null;
                }
            }

            // If the type is one of the allowed types, return it verbatim.
            if (result != null && allowedReturnTypes.ContainsKey(result.GetType()))
            {
                return result;
            }

            // Attempt to convert into a number, boolean, or string.
            if (allowedReturnTypes.ContainsKey(typeof(string)))
            {
                return ToString(result);
            }
            else if (allowedReturnTypes.ContainsKey(typeof(bool)))
            {
                return ToBoolean(result);
            }
            else if (allowedReturnTypes.ContainsKey(typeof(Double)))
            {
                return ToNumber(result);
            }
            
            if (result == null)
            {
                throw new QueryJsException(statement.SourceIndex, "Return value is null and no other conversions are supported.");
            }

            throw new QueryJsException(statement.SourceIndex, "Return type is '" + result.GetType().Name + "'. That type is not allowed and no other conversions are supported.");
        }

        /// <summary>
        /// Visits a QueryJS AST representing a string concatenation binary expression.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="evaluatedSubject">The evaluated left hand side of the '+' expression.</param>
        /// <param name="evaluatedArg">The evaluated right hand side of the '+' expression.</param>
        /// <returns>
        /// The result of evaluating the tree node.
        /// </returns>
        public object VisitConcat(int sourceIndex, object evaluatedSubject, object evaluatedArg)
        {
            // An array on the left absorbs the right side: array + array concatenates, and array +
            // value appends the value as one element.
            if (evaluatedSubject is object[])
            {
                if (evaluatedArg is object[])
                {
                    return ((object[])evaluatedSubject).Concat((object[])evaluatedArg).ToArray();
                }
                else
                {
                    return ((object[])evaluatedSubject).Concat(new object[] { evaluatedArg }).ToArray();
                }
            }

            // When the left side is not an array, both sides are stringified, so [1] on the right
            // gives "x1".
            return this.ToString(evaluatedSubject) + ((evaluatedArg == null) ? "null" : this.ToString(evaluatedArg));
        }

        /// <summary>
        /// Visits a QueryJS AST representing an invocation of the replace or replaceAll functions.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">An object context for the string being searched in.</param>
        /// <param name="arg0">The value to be replaced.  This can be a RegEx, array, or string value.</param>
        /// <param name="getArg1">Gets the argument that represents the replacement value.  This may be a string or a function.</param>
        /// <param name="parameterNames">Contains the names of all the parameters to the getRplacement function.</param>
        /// <returns>
        /// The result of evalutating the tree node.
        /// </returns>
        public object VisitReplace(int sourceIndex, object subject, object arg0, Func<object> getArg1, string[] parameterNames)
        {
            string s = this.ToString(subject);

            // A null search value leaves the string unchanged, while undefined is searched for as
            // the text "undefined".
            if (arg0 == null)
            {
                return s;
            }

            QueryJsRuntimeRegEx regExp = arg0 as QueryJsRuntimeRegEx;

            // With no callback parameters, the replacement is evaluated once and reused for every
            // match.
            if (parameterNames.Length == 0)  // It's a string replacement or a regexp replacement that doesn't reference submatches.
            {
                string replacement = this.ToString(getArg1());

                if (regExp != null)
                {
                    // See if it times out while evaluating the regular expression.
                    string newValue = null;
                    // A count of int.MaxValue replaces every match for a global regex, and a count
                    // of 1 replaces only the first. The replacement string goes through .NET
                    // Regex.Replace, so "$" substitutions follow .NET syntax.
                    ExecuteRegExpWithTimeout(sourceIndex, () => newValue = regExp.Regex.Replace(s, replacement, regExp.IsGlobal ? int.MaxValue : 1));

                    return newValue;
                }
                else
                {
                    return GetSingleReplaceValue(s, arg0, (searchText) =>
                    {
                        return replacement;
                    });
                }
            }
            else if (parameterNames.Length == 1)  // We're supporting only a single match value as a parameter.
            {
                string parameter = parameterNames[0];

                // The callback parameter lives in its own frame. The finally pop keeps the stack
                // balanced when getArg1 throws or the regex times out.
                AddStackFrame();
                try
                {
                    if (regExp != null)
                    {
                        string newValue = string.Empty;
                        int lastIndex = 0;
                        Match[] matches = null;

                        // See if it times out while evaluating the regular expression.
                        ExecuteRegExpWithTimeout(sourceIndex, () => matches = regExp.Regex.Matches(s).Cast<Match>().ToArray());

                        foreach (Match m in matches)
                        {
                            string matchText = m.ToString();
                            SetVariable(parameter, matchText);

                            string insertText = this.ToString(getArg1());

                            // This is the text between the end of the previous match and the start
                            // of this one. For "a1b2" with /\d/g: the first pass adds "a"+insert
                            // and lastIndex becomes 2, the second adds "b"+insert and lastIndex
                            // becomes 4, and the remaining text is empty.
                            string passthroughText = s.Substring(lastIndex, m.Index - lastIndex);

                            newValue += passthroughText + insertText;

                            lastIndex = m.Index + m.Length;

                            // Without the global flag only the first match is replaced; the rest
                            // of s is appended unchanged below.
                            if (!regExp.IsGlobal)
                            {
                                break;
                            }
                        }

                        // Append any remaining un-matched text.
                        string remainingText = lastIndex < s.Length ? s.Substring(lastIndex) : string.Empty;
                        return newValue + remainingText;
                    }
                    else
                    {
                        return GetSingleReplaceValue(s, arg0, (searchText) =>
                        {
                            SetVariable(parameter, searchText);
                            return this.ToString(getArg1());
                        });
                    }
                }
                finally
                {
                    PopStackFrame();
                }
            }
            else
            {
                // Callbacks may declare only the matched text; capture groups are not passed as
                // further parameters.
                throw new QueryJsException(sourceIndex, "Expected 1 parameter for the getReplacement function.");
            }
        }

        /// <summary>
        /// Executing regular expression as a task with timeout to limit the effect of catastrophic backtracking.
        /// </summary>
        /// <param name="sourceIndex">The index where the call to this method occurred in the source script.</param>
        /// <param name="function">Function to execute.</param>
        private static void ExecuteRegExpWithTimeout<T>(int sourceIndex, Func<T> function)
        {
            // Wait returns false after 30000 ms (30 s). The timeout does not cancel the task, and
            // an exception thrown by the regex inside the task surfaces from Wait as an
            // AggregateException.
            if (!Task.Factory.StartNew(function).Wait(30000))
            {
                throw new QueryJsException(sourceIndex, "The regular expression exceeded the execution timeout. It may be due to \"catastrophic backtracking\". Try re-writing the regular expression to remove repeating or alternating tokens within a group that is also repeated, etc..");
            }
        }

        /// <summary>
        /// Replaces the first occurrence of a substring.
        /// </summary>
        /// <param name="s">The source string.</param>
        /// <param name="search">The substring to search for.</param>
        /// <param name="getReplacement">A function that will get the replacement value given the found matched text.</param>
        private string GetSingleReplaceValue(string s, object search, Func<string, string> getReplacement)
        {
            // A non-regex search value is matched as text, so a number 1 searches for "1"; only
            // the first occurrence is replaced.
            string searchText = this.ToString(search);
            // The InvariantCulture comparison is linguistic, not ordinal. An empty search text is
            // found at index 0, so the replacement is inserted at the start: "abc".replace("",
            // "x") gives "xabc".
            int searchIndex = s.IndexOf(searchText, StringComparison.InvariantCulture);
            if (searchIndex == -1)
            {
                return s;
            }

            string replacement = getReplacement(searchText);
            return s.Substring(0, searchIndex) + replacement + s.Substring(searchIndex + searchText.Length);
        }

        /// <summary>
        /// Visits a QueryJS AST representing a substring operation.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="evaluatedSubject">The evaluated subject (source AST node for the string being sliced).</param>
        /// <param name="arg0Evaluated">The evaluated first argument of the substring function (start index)..</param>
        /// <param name="arg1Evaluated">The evaluated second argument of the substring function (end index).</param>
        /// <returns>
        /// The result of evaluating the tree node.
        /// </returns>
        public object VisitSubstring(int sourceIndex, object evaluatedSubject, object arg0Evaluated, object arg1Evaluated)
        {
            string s = ToString(evaluatedSubject);

            // Convert arg0 and arg1 which are either QueryJsLiteralUndefined or [Double or Int32] to [Int32]s.
            int startIndex = (arg0Evaluated == null) ? 0 : ToInt32(arg0Evaluated);
            if (startIndex < 0)
            {
                startIndex = 0;
            }

            int length;
            if (arg1Evaluated is QueryJsLiteralUndefined)
            {
                length = s.Length;
            }
            else
            {
                // A null end counts as 0, so substring(3, null) swaps to substring(0, 3).
                int endIndex = (arg1Evaluated == null) ? 0 : ToInt32(arg1Evaluated);
                if (endIndex < 0)
                {
                    endIndex = 0;
                }

                // This mirrors JS substring, where substring(4, 1) returns the same text as
                // substring(1, 4).
                if (endIndex < startIndex)
                {
                    // Swap the indices.
                    int temp = startIndex;
                    startIndex = endIndex;
                    endIndex = temp;
                }

                // For "abcdef".substring(1, 4), the start is 1 and the length is 3, giving "bcd".
                length = endIndex - startIndex;
            }

            // A start past the end returns "" instead of letting Substring throw.
            if (startIndex >= s.Length)
            {
                return "";
            }

            // The length is clamped to the end of the string: "abc".substring(1, 10) uses length 2
            // and gives "bc".
            if ((length + startIndex) > s.Length)
            {
                length = s.Length - startIndex;
            }

            return s.Substring(startIndex, length);
        }

        /// <summary>
        /// A helper method that gets the attribute ID for the given attribute name, issuing a warning if the attribute does not exist.
        /// </summary>
        private DynamicAttributeId GetAttributeId(DynamicObjectTypeId objectTypeId, object attribute)
        {
            string attributeName = ToString(attribute);
            DynamicAttributeId attributeId = getAttributeIdFunc(objectTypeId, attributeName);

            if (attributeId == DynamicAttributeId.InvalidId)
            {
                // Warnings are dictionary keys, so repeated identical messages are reported once.
                warnings["The " + objectTypeId.DebugName + " attribute named '" + attributeName + "' does not exist."] = true;
            }

            return attributeId;
        }

        /// <summary>
        /// Visits a QueryJs AST node for getDynamicObjects( objectType )
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="objectTypeId">The object type id.</param>
        public object VisitGetDynamicObjects(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId)
        {
            if (objectTypeId == DynamicObjectTypeId.InvalidId)
            {
                throw new QueryJsException(sourceIndex, "Cannot get object collection - invalid object type specified!");
            }

            var dynamicObject = subject as IDynamicObject;
            // The full collection is fetched before the subject is validated. A sub-collection
            // request filters it by the IDs the component holds, keeping the collection's order.
            IEnumerable<IDynamicObject> itemCollection = getObjectCollectionFunc(objectTypeId);

            // A null subject means top level, so every object of the type is returned.
            if (subject == null)  // Top level, return ALL objects of this type.
            {
                return itemCollection.Cast<object>().ToArray();
            }

            //This is a sub-collection request, subject should be the
            // object who's subcollection is being retrieved. For now this is
            // isn't useful for any other object than gdts on a component, so just check that.
            if (dynamicObject == null)
            {
                throw new QueryJsException(sourceIndex, "Invalid object.");
            }

            if (dynamicObject.ObjectType.Id != StandardDynamicObjectTypes.ComponentType.Id)
            {
                throw new QueryJsException(sourceIndex, "The only object type that supports collections of objects at this time is component.");
            }

            if (objectTypeId != StandardDynamicObjectTypes.GdtType.Id)
            {
                throw new QueryJsException(sourceIndex, "The only collection supported at this time is gdt.");
            }

            //Get our scoped ids.
            HashSet<DynamicObjectId> scopedIds = dynamicObject.GetObjectCollectionIds(objectTypeId);

            return itemCollection.Where(o => scopedIds.Contains(o.UniqueId)).Cast<object>().ToArray();
        }

        /// <summary>
        /// Goes through all of the user defined attributes on a specific 
        /// type and returns an array with all of those attribute's names.
        /// </summary>
        /// <param name="sourceIndex">The index where the call to this method occurred in the source script.</param>
        /// <param name="objectTypeId">The DynamicObjectTypeId of the object</param>
        public object VisitGetAttributeNames(Int32 sourceIndex, DynamicObjectTypeId objectTypeId)
        {
            if (objectTypeId == DynamicObjectTypeId.InvalidId)
            {
                throw new QueryJsException(sourceIndex, "Expected a valid object type id for get attribute names!");
            }

            string[] attributeNamesArray = this.getAttributeNamesFunc(objectTypeId);

            return attributeNamesArray;
        }

        /// <summary>
        /// Visits a QueryJs AST node for getAttribute( attributeName )
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="objectTypeId">The object type id.</param>
        /// <param name="attributeId">The attribute id.</param>
        /// <param name="isTopLevel">if set to <c>true</c> [is top level].</param>
        public object VisitGetAttributeValue(int sourceIndex, DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId, bool isTopLevel)
        {
            return this.InternalGetAttributeValue(sourceIndex, objectTypeId, attributeId, null, isTopLevel);
        }

        /// <summary>
        /// Visits a QueryJs AST node for a generic get object ( ObjectName.objectAttribute, or object
        /// returned from follow object reference ) since all we require is an object type id,
        /// this method will work for both previous method calls.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="objectTypeId">The object type id.</param>
        /// <param name="isTop">if set to <c>true</c> [is top level].</param>
        public object VisitGetDynamicObject(int sourceIndex, DynamicObjectTypeId objectTypeId, bool isTop)
        {
            if (isTop)
            {
                return this.getTopLevelObjectFunc(objectTypeId);
            }

            IDynamicObject dynamicObject;
            if (objectTypeId == StandardDynamicObjectTypes.WorkspaceType.Id)
            {
                // The workspace is taken as the first object of its collection, and null if none
                // exists.
                dynamicObject =  this.getObjectCollectionFunc(objectTypeId).FirstOrDefault();
            }
            else
            {
                dynamicObject = QueryJsHelpers.GetQueryJsSourceObject(this.ObjectContext as IDynamicObject, objectTypeId);
            }

            return dynamicObject;
        }

        private object InternalGetAttributeValue(int sourceIndex, DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId, IDynamicObject objectContext, bool isTopLevel)
        {
            // An unknown attribute gives undefined; GetAttributeId has already recorded a warning.
            if (attributeId == DynamicAttributeId.InvalidId)
            {
                return new QueryJsLiteralUndefined(sourceIndex);
            }

            // With an explicit context the source object is resolved from it; otherwise it is
            // resolved like a bare object reference.
            IDynamicObject dynamicObject = objectContext != null ? QueryJsHelpers.GetQueryJsSourceObject(objectContext, objectTypeId) : (IDynamicObject)VisitGetDynamicObject(sourceIndex, objectTypeId, isTopLevel);
            object attributeValue;
            try
            {
                attributeValue = this.getAttributeValueFunc(dynamicObject, attributeId);
            }
            catch (Exception e)
            {
                // Any failure from the value delegate is rethrown with its message and the script
                // position.
                throw new QueryJsException(sourceIndex, "Error while getting attribute value:  " + e.Message);
            }

            // A deleted attribute reads as undefined, not as an error.
            if (attributeValue is DeletedAttributeValue)
            {
                return new QueryJsLiteralUndefined(sourceIndex);
            }

            return ConvertToJavascriptTypeIfNeeded(attributeValue);
        }

        /// <summary>
        /// Visits a QueryJs AST node for ObjectContext.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        public object VisitGenericItemObjectContext(int sourceIndex)
        {
            return this.ConvertToJavascriptTypeIfNeeded(this.ObjectContext);
        }

        /// <summary>
        /// A helper method that gets the this object as string for functions call off of string objects.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The subject.</param>
        private string GetObjectContextText(int sourceIndex, object subject)
        {
            if (subject is QueryJsLiteralUndefined)
            {
                throw new QueryJsException(sourceIndex, "Undefined value not allowed.");
            }
            else if (subject == null)
            {
                throw new QueryJsException(sourceIndex, "Null value not allowed.");
            }
            else
            {
                string s = subject as string;
                if (s == null)
                {
                    throw new QueryJsException(sourceIndex, "Only string values are allowed.");
                }

                return s;
            }
        }

        /// <summary>
        /// Visits a QueryJs AST node for toUpperCase
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The subject.</param>
        public object VisitToUpperCase(int sourceIndex, object subject)
        {
            return this.GetObjectContextText(sourceIndex, subject).ToUpperInvariant();
        }

        /// <summary>
        /// Visits a QueryJs AST node for toLowerCase
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The subject.</param>
        public object VisitToLowerCase(int sourceIndex, object subject)
        {
            return this.GetObjectContextText(sourceIndex, subject).ToLowerInvariant();
        }

        /// <summary>
        /// Visits a QueryJs AST node for trim
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The subject.</param>
        public object VisitTrim(int sourceIndex, object subject)
        {
            return this.GetObjectContextText(sourceIndex, subject).Trim();
        }

        /// <summary>
        /// Visits a QueryJs AST node for contains( string )
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="evaluatedSubject">The subject</param>
        /// <param name="arg">substring</param>
        public object VisitContains(int sourceIndex, object evaluatedSubject, object arg)
        {
            string self = this.ToString(evaluatedSubject);
            string substring = this.ToString(arg);
            return self.Contains(substring);
        }

        public object VisitSplit(int sourceIndex, object evaluatedSubject, object arg)
        {
            string self = ToString(evaluatedSubject);
            string separator = ToString(arg);

            // Split up into individual characters if the empty separator string is provided.
            if (string.IsNullOrEmpty(separator))
            {
                // An empty separator splits into single characters, each returned as a
                // one-character string in an object array.
                return self.Select(c => (object)c.ToString()).ToArray();
            }
            else
            {
                int maximumSplits = Int32.MaxValue;
                // A separator of undefined or null stringifies to "undefined" or "null" and is
                // split on literally.
                return self.Split(new[] { separator }, maximumSplits, StringSplitOptions.None);
            }
        }

        public object VisitJoin(int sourceIndex, object evaluatedSubject, object arg)
        {
            // Any IEnumerable<object> is accepted, including string[] through covariance. A
            // non-collection throws ArgumentException rather than QueryJsException.
            var subjectArray = evaluatedSubject as IEnumerable<object>;
            if (evaluatedSubject is IEnumerable<object> == false)
            {
                throw new ArgumentException("Expected a collection of objects to join.");
            }

            string[] elementStringArray = subjectArray.Select(e => ToString(e)).ToArray();
            return String.Join(ToString(arg), elementStringArray);
        }

        public object VisitStartsWith(int sourceIndex, object evaluatedSubject, object arg)
        {
            string self = this.ToString(evaluatedSubject);
            string searchString = this.ToString(arg);
            // StartsWith(string) compares using the current culture.
            return self.StartsWith(searchString);
        }

        public object VisitEndsWith(int sourceIndex, object evaluatedSubject, object arg)
        {
            string self = this.ToString(evaluatedSubject);
            string searchString = this.ToString(arg);
            return self.EndsWith(searchString);
        }

        public object VisitGrayScale(int sourceIndex, object subject)
        {
            if (subject == null)
            {
                throw new QueryJsException(sourceIndex, "null value provided to grayScale");
            }

            if (!(subject is Bitmap self))
            {
                throw new QueryJsException(sourceIndex, "grayScale requires a bitmap image");
            }

            return ImageHelpers.MakeGrayscale(self);
        }

        public object VisitResize(int sourceIndex, object subject, object width, object height)
        {
            if (subject == null)
            {
                throw new QueryJsException(sourceIndex, "null value provided to resize");
            }

            if (!(subject is Bitmap self))
            {
                throw new QueryJsException(sourceIndex, "resize requires a bitmap image");
            }

            int newWidth = this.ToInt32(width);
            if (newWidth < 1)
            {
                throw new QueryJsException(sourceIndex, "width cannot be less than 1");
            }

            int newHeight = this.ToInt32(height);
            if (newHeight < 1)
            {
                throw new QueryJsException(sourceIndex, "height cannot be less than 1");
            }

            return ImageHelpers.Resize(self, newWidth, newHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }

        public object VisitIncludes(int sourceIndex, object subject, object searchString, object position)
        {
            if (subject == null)
            {
                throw new QueryJsException(sourceIndex, "null value provided to includes");
            }

            if (subject is QueryJsLiteralUndefined)
            {
                throw new QueryJsException(sourceIndex, "undefined value provided to includes");
            }

            if (subject is String == false)
            {
                throw new QueryJsException(sourceIndex, "includes only operates on a string value");
            }

            if (searchString is QueryJsRuntimeRegEx)
            {
                throw new QueryJsException(sourceIndex, "includes does not support regex");
            }

            if (position == null)
            {
                throw new QueryJsException(sourceIndex, "position is null");
            }

            string selfString = this.ToString(subject);
            string searchValue = this.ToString(searchString);
            int startingIndex = position is QueryJsLiteralUndefined ? 0 : this.ToInt32(position);

            // An empty search text is always found, even when the position is past the end.
            if (searchValue == "")
            {
                return true;
            }

            if (startingIndex < 0)
            {
                startingIndex = 0;
            }

            if (startingIndex > selfString.Length)
            {
                return false;
            }

            // The match is ordinal and case-sensitive.
            return selfString.IndexOf(searchValue, startingIndex, StringComparison.Ordinal) > -1;
        }

        public object VisitGetAnnotationImage(int sourceIndex, object subject)
        {
            if (subject == null)
            {
                throw new QueryJsException(sourceIndex, "getAnnotationImage was called on a null entity.");
            }

            if (subject is QueryJsLiteralUndefined)
            {
                throw new QueryJsException(sourceIndex, "getAnnotationImage was called on an undefined entity.");
            }

            if (!(subject is ICadGdtAnnotation annotation))
            {
                throw new QueryJsException(sourceIndex, "getAnnotationImage was called on an entity that is not an annotation.");
            }

            if (generateAnnotationImageFunc == null)
            {
                throw new QueryJsException(sourceIndex, "getAnnotationImage is not supported in this environment.");
            }

            try
            {
                return generateAnnotationImageFunc(annotation);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object VisitTreeToTable(int sourceIndex, object subject)
        {
            if (subject == null)
            {
                throw new QueryJsException(sourceIndex, "Tree cannot be null.");
            }

            if (subject is QueryJsLiteralUndefined)
            {
                throw new QueryJsException(sourceIndex, "Tree cannot be undefined.");
            }

            if (!(subject is SimpleTree tree))
            {
                throw new QueryJsException(sourceIndex, "treeToTable only operates on tree objects.");
            }

            var table = new DataTable("Tree");
            table.Columns.Add(new DataColumn("Level", typeof(int)));
            table.Columns.Add(new DataColumn("Name", typeof(string)));
            table.Columns.Add(new DataColumn("Value", typeof(string)));

            SimpleTreeNode startingNode = tree.Root;
            // The root itself produces no row; its children start at level 1, and rows follow
            // depth-first order.
            AddTableRowsForChildTreeNodes(startingNode, table, 1);

            return table;
        }

        private void AddTableRowsForChildTreeNodes(SimpleTreeNode node, DataTable table, int level)
        {
            foreach (SimpleTreeNode childNode in node.Nodes)
            {
                table.Rows.Add(new object[] { level, childNode.Name, childNode.Value });

                AddTableRowsForChildTreeNodes(childNode, table, level + 1);
            }
        }

        public object VisitNull(int sourceIndex)
        {
            return null;
        }

        public object VisitNumber(int sourceIndex, double number)
        {
            return number;
        }

        public object VisitString(int sourceIndex, string text)
        {
            return text;
        }

        public object VisitBoolean(int sourceIndex, bool value)
        {
            return value;
        }

        public object VisitObject(int sourceIndex, object value)
        {
            return value;
        }

        public object VisitEmptyStatement(int sourceIndex)
        {
            return null;
        }

        /// <summary>
        /// Visits the undefined.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="queryJsLiteralUndefined">The undefined literal.</param>
        public object VisitUndefined(int sourceIndex, QueryJsLiteralUndefined queryJsLiteralUndefined)
        {
            return queryJsLiteralUndefined;
        }

        /// <summary>
        /// Visits the array.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="arrayItems">The array items.</param>
        public object VisitArray(int sourceIndex, object[] arrayItems)
        {
            return arrayItems;
        }

        /// <summary>
        /// Visits a QueryJs AST node for a compiled regular expression literal.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="runtimeRegex">The compiled regular expression.</param>
        /// <param name="regExpNode">The QueryJs regular expression that was compiled into runtimeRegex.</param>
        public object VisitRegExp(int sourceIndex, QueryJsRuntimeRegEx runtimeRegex, QueryJsRegExp regExpNode)
        {
            return runtimeRegex;
        }

        /// <summary>
        /// Visits a QueryJS AST node for an invocation of the reg exp exec( ) method.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">An object context for the invocation of exec.  This should be a regular expression.</param>
        /// <param name="arg">The subject string to be executed.</param>
        /// <returns>
        /// The result of evaluating the tree node.
        /// </returns>
        public object VisitExec(int sourceIndex, object subject, object arg)
        {
            QueryJsRuntimeRegEx regExp = (QueryJsRuntimeRegEx)subject;

            if (arg == null)
            {
                return null;
            }

            string input = ToString(arg);
            Match[] matches = null;

            // See if it times out while evaluating the regular expression.
            ExecuteRegExpWithTimeout(sourceIndex, () => matches = regExp.Regex.Matches(input).Cast<Match>().ToArray());

            if (matches == null || matches.Length == 0)
            {
                return null;
            }
            else
            {
                // Return the result of calling ToString on each of the Match groups.
                return matches[0].Groups
                    .Cast<Group>()
                    .Select(g => (object)g.ToString())
                    .ToArray();
            }
        }

        /// <summary>
        /// Visits the plus.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The lhs.</param>
        /// <param name="rhs">The RHS.</param>
        public object VisitPlus(int sourceIndex, object lhs, object rhs)
        {
            object pLhs = this.ToPrimitive(lhs);
            object pRhs = this.ToPrimitive(rhs);

            // Following the JS rule, any string operand after ToPrimitive makes this a
            // concatenation. Arrays reduce to "[object Object]" and count as strings, then
            // VisitConcat receives their comma-joined text: [1,2]+3 gives "1,23".
            if (pLhs is string || pRhs is string)
            {
                return this.VisitConcat(sourceIndex, this.ToString(lhs), this.ToString(rhs));
            }

            // Otherwise both sides are added as numbers: true+1 is 2, null+1 is 1, and undefined+1
            // is NaN.
            return this.ToNumber(lhs) + this.ToNumber(rhs);
        }

        /// <summary>
        /// Visits the subtract.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The lhs.</param>
        /// <param name="rhs">The RHS.</param>
        public object VisitSubtract(int sourceIndex, object lhs, object rhs)
        {
            return this.ToNumber(lhs) - this.ToNumber(rhs);
        }

        /// <summary>
        /// Visits the multiply.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The lhs.</param>
        /// <param name="rhs">The RHS.</param>
        public object VisitMultiply(int sourceIndex, object lhs, object rhs)
        {
            return this.ToNumber(lhs) * this.ToNumber(rhs);
        }

        /// <summary>
        /// Visits the divide.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The lhs.</param>
        /// <param name="rhs">The RHS.</param>
        public object VisitDivide(int sourceIndex, object lhs, object rhs)
        {
            // Division by zero follows IEEE double rules and gives Infinity or NaN, with no
            // exception.
            return this.ToNumber(lhs) / this.ToNumber(rhs);
        }

        /// <summary>
        /// Visits an expression to convert a value to a string.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The value to convert.</param>
        /// <returns>The subject converted to a string.</returns>
        public object VisitToString(int sourceIndex, object subject)
        {
            return ToString(subject);
        }

        /// <summary>
        /// Visits toFixed.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="fractionDigits">The number of digits after the decimal point.</param>
        public object VisitToFixed(int sourceIndex, object subject, object fractionDigits)
        {
            double number = this.ToNumber(subject);
            // The digit count goes through ToInt32, so 2.7 digits rounds to 3 and undefined
            // becomes 0.
            int digits = this.ToInt32(fractionDigits);

            // The function returns a string according to the MDN docs.
            if (digits < 0)
            {
                throw new QueryJsException(sourceIndex, "toFixed does not allow a negative number of digits");
            }

            if (digits > 20)
            {
                throw new QueryJsException(sourceIndex, "toFixed does not allow more than 20 digits");
            }

            // The fixed-point format rounds to the requested digits in invariant culture: 3.14159
            // with 2 digits gives "3.14".
            return number.ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Visits the group.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="group">The group.</param>
        public object VisitGroup(int sourceIndex, object group)
        {
            return group;
        }

        /// <summary>
        /// Visits a QueryJs AST node for getImage, rendering a view or process step.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The object to render, or the type of the object context to render.</param>
        /// <param name="width">The image width.</param>
        /// <param name="height">The image height.</param>
        /// <param name="backgroundRed">The red channel of the background color.</param>
        /// <param name="backgroundGreen">The green channel of the background color.</param>
        /// <param name="backgroundBlue">The blue channel of the background color.</param>
        /// <param name="renderMode">The rendering mode: null, "shaded" or "illustration".</param>
        /// <param name="pmiInFront">The optional PMI in front flag.</param>
        /// <returns>The rendered bitmap.</returns>
        public object VisitGetImage(int sourceIndex, object subject, object width, object height, object backgroundRed, object backgroundGreen, object backgroundBlue, object renderMode, object pmiInFront)
        {
            // A null image generator means images are unsupported, so this is checked before
            // anything else.
            if (this.generateImageFunc == null)
            {
                throw new QueryJsException(sourceIndex, "getImage is not supported in this environment at " + sourceIndex.ToString());
            }

            IDynamicObject dynamicObject = null;
            var subjectObject = subject as IDynamicObject;
            DynamicObjectTypeId objectTypeId;
            if (subjectObject != null)
            {
                dynamicObject = subjectObject;
                objectTypeId = subjectObject.ObjectType.Id;
            }
            else if (subject is DynamicObjectTypeId)
            {
                // When given a type ID, the current ObjectContext is rendered. The
                // view/processStep check below tests the given ID, not the context's own type.
                dynamicObject = this.ObjectContext as IDynamicObject;
                objectTypeId = (DynamicObjectTypeId)subject;
            }
            else
            {
                objectTypeId = DynamicObjectTypeId.InvalidId;
            }

            if (objectTypeId != StandardDynamicObjectTypes.ViewType.Id && objectTypeId != StandardDynamicObjectTypes.ProcessStepType.Id)
            {
                throw new QueryJsException(sourceIndex, "getImage not supported on any object type other than 'view' or 'processStep' at " + sourceIndex.ToString());
            }

            if (dynamicObject == null)
            {
                throw new QueryJsException(sourceIndex, "getImage cannot be used on a null value.");
            }

            int imageWidth = this.ToInt32(width);
            int imageHeight = this.ToInt32(height);
            if (imageWidth <= 0 || imageHeight <= 0)
            {
                throw new QueryJsException(sourceIndex, "Image dimensions must be greater than zero at " + sourceIndex.ToString());
            }

            int red = this.GetSafeColorChannelValue(backgroundRed);
            int green = this.GetSafeColorChannelValue(backgroundGreen);
            int blue = this.GetSafeColorChannelValue(backgroundBlue);

            // A null render mode stringifies to "null" and means no particular mode, while
            // undefined becomes "undefined" and is rejected.
            string renderModeText = this.ToString(renderMode);
            if (renderModeText != "null" && renderModeText != "shaded" && renderModeText != "illustration")
            {
                throw new QueryJsException(sourceIndex, "Invalid rendering mode \"" + renderModeText + "\" at " + sourceIndex.ToString());
            }

            RenderMode mode;
            if (renderModeText == "illustration")
            {
                mode = RenderMode.Illustration;
            }
            else if (renderModeText == "shaded")
            {
                mode = RenderMode.Shaded;
            }
            else
            {
                mode = RenderMode.None;
            }

            // pmiInFront must be null or a boxed bool; any other type throws InvalidCastException
            // here.
            bool? isPmiInFront = (bool?)pmiInFront;
            Bitmap image = this.generateImageFunc(dynamicObject, imageWidth, imageHeight, red, green, blue, mode, isPmiInFront);
            // The tag marks illustration renders for later consumers. The generator must return a
            // non-null bitmap here.
            if (mode == RenderMode.Illustration)
            {
                image.Tag = IllustrationTag;
            }

            return image;
        }

        /// <summary>
        /// Gets a pre-defined value based on the provided name.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="variableName">The Built-in Variable to get.</param>
        /// <returns>
        /// The value of the built-in.
        /// </returns>
        public object VisitBuiltInVariable(int sourceIndex, string variableName)
        {
            switch (variableName)
            {
                case "RECORD_NUMBER":
                    return this.ConvertToJavascriptTypeIfNeeded(this.RecordNumber);
                case "RECORD_COUNT":
                    return this.ConvertToJavascriptTypeIfNeeded(this.RecordCount);
                case "RECORDS":
                    // RECORDS and SETTINGS are returned without conversion.
                    return this.Records;
                case "TABLE_ROW_NUMBER":
                    return this.ConvertToJavascriptTypeIfNeeded(this.TableRowNumber);
                case "TABLE_ROW_COUNT":
                    return this.ConvertToJavascriptTypeIfNeeded(this.TableRowCount);
                case "PAGE_NUMBER":
                    return this.ConvertToJavascriptTypeIfNeeded(this.PageNumber);
                case "PAGE_COUNT":
                    return this.ConvertToJavascriptTypeIfNeeded(this.PageCount);
                case "SETTINGS":
                    return this.Settings;
                default:
                    throw new QueryJsException(sourceIndex, string.Format("Built-in variable '{0}' does not exist at {1}.", variableName, sourceIndex));
            }
        }

        /// <summary>
        /// Visits a Variable.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="name">The name of the variable to get.</param>
        /// <returns>
        /// The value of the specified variable or QueryJsLiteralUndefined if it has not been set.
        /// </returns>
        public object VisitVariable(int sourceIndex, string name)
        {
            return this.GetVariable(name);
        }

        /// <summary>
        /// Visits the equals.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The first operand.</param>
        /// <param name="rhs">The second operand.</param>
        /// <returns>
        /// True if the two operands are equal, false if they are not.
        /// </returns>
        public object VisitEquals(int sourceIndex, object lhs, object rhs)
        {
            // In loose equality undefined equals both undefined and null, in either order.
            if (lhs is QueryJsLiteralUndefined && (rhs is QueryJsLiteralUndefined || rhs == null))
            {
                return true;
            }

            if (lhs == null && rhs is QueryJsLiteralUndefined)
            {
                return true;
            }

            // NaN is never equal to anything, itself included.
            if (lhs is double && Double.IsNaN((double)lhs))
            {
                return false;
            }

            if (rhs is double && Double.IsNaN((double)rhs))
            {
                return false;
            }

            // A string compared with a number is compared as a number: "1.5" == 1.5 is true, and
            // "abc" becomes NaN and compares false.
            if (lhs is string && rhs is double)
            {
                return VisitEquals(sourceIndex, ToNumber(lhs), rhs);
            }

            if (lhs is double && rhs is string)
            {
                return VisitEquals(sourceIndex, lhs, ToNumber(rhs));
            }

            // Booleans become 0 or 1 first. true == "1" becomes 1 == "1", then 1 == 1, which is
            // true.
            if (lhs is bool)
            {
                return VisitEquals(sourceIndex, ToNumber(lhs), rhs);
            }

            if (rhs is bool)
            {
                return VisitEquals(sourceIndex, lhs, ToNumber(rhs));
            }

            // Objects compared with a string or number reduce through ToPrimitive. A
            // number-convertible value becomes a double; anything else becomes "[object Object]".
            if ((lhs is string || lhs is double) && IsObject(rhs))
            {
                return VisitEquals(sourceIndex, lhs, ToPrimitive(rhs));
            }

            if ((rhs is string || rhs is double) && IsObject(lhs))
            {
                return VisitEquals(sourceIndex, ToPrimitive(lhs), rhs);
            }

            // This is reference equality. Separately boxed doubles are different references and
            // fall through to object.Equals below.
            if (lhs == rhs)
            {
                return true;
            }

            // Two distinct object values are never loosely equal.
            if (IsObject(lhs) && IsObject(rhs))
            {
                return false;
            }

            // Boxed values compare by value here, so two separately boxed 2.0 values are equal.
            return object.Equals(lhs, rhs);
        }

        /// <summary>
        /// Visits the strict equals.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The first operand.</param>
        /// <param name="rhs">The second operand.</param>
        /// <returns>
        /// True if the two operands are strictly equal i.e. both the value and type must be equal, false if they are not.
        /// </returns>
        public object VisitStrictEquals(int sourceIndex, object lhs, object rhs)
        {
            // Values are first classified into JS kinds. LinkingText and string are both String,
            // so they are then compared loosely. Values classed as Unknown, such as booleans, pass
            // this check against each other.
            if (GetType(lhs) != GetType(rhs))
            {
                return false;
            }

            return VisitEquals(sourceIndex, lhs, rhs);
        }

        /// <summary>
        /// Visits the not equals.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The first operand.</param>
        /// <param name="rhs">The second operand.</param>
        /// <returns>
        /// False if the two operands are equal, true if they are not.
        /// </returns>
        public object VisitNotEquals(int sourceIndex, object lhs, object rhs)
        {
            return !(bool)this.VisitEquals(sourceIndex, lhs, rhs);
        }

        /// <summary>
        /// Visits the strict not equals.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The first operand.</param>
        /// <param name="rhs">The second operand.</param>
        /// <returns>
        /// False if the two operands are strictly equal & same type, true if they are not.
        /// </returns>
        public object VisitStrictNotEquals(int sourceIndex, object lhs, object rhs)
        {
            return !(bool)this.VisitStrictEquals(sourceIndex, lhs, rhs);
        }

        /// <summary>
        /// Visits a Conditional Operator ( a? b :c ).
        /// </summary>
        /// <param name="sourceIndex">The index of the operator in the source code.</param>
        /// <param name="condition">The conditional to see which values get evaluated.</param>
        /// <param name="getAssignmentTrue">A function that will evaluate the first value if condition evaluates to true.</param>
        /// <param name="getAssignmentFalse">A function that will evaluate the second value if condition evaluates to false.</param>
        /// <param name="originalNode">The original node in case the implementation wants to evaluate the parameters in a different manner.</param>
        /// <returns>
        /// The evaluated value of the operation.
        /// </returns>
        public object VisitConditionalOperator(int sourceIndex, object condition, Func<object> getAssignmentTrue, Func<object> getAssignmentFalse, QueryJsConditionalOperator originalNode)
        {
            // Only the chosen branch is evaluated.
            if (!this.ToBoolean(condition))
            {
                return getAssignmentFalse();
            }

            return getAssignmentTrue();
        }

        /// <summary>
        /// Visits the logical not operator.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="expression">The expression.</param>
        /// <returns>
        /// The value of evaluated Logical Not operation.
        /// </returns>
        public object VisitLogicalNotOperator(int sourceIndex, object expression)
        {
            return !this.ToBoolean(expression);
        }

        /// <summary>
        /// Visits the logical and.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The left hand side of the logical AND.</param>
        /// <param name="getRhsFunc">Pass in our function to get the value of the second value if we need it.</param>
        /// <returns>
        /// The result of the operation
        /// </returns>
        public object VisitLogicalAnd(int sourceIndex, object lhs, Func<object> getRhsFunc)
        {
            // The operand itself is returned, not a bool: 0 && x gives 0 and never evaluates x.
            if (this.ToBoolean(lhs) == false)
            {
                return lhs;
            }

            object rhs = getRhsFunc();
            return rhs;
        }

        /// <summary>
        /// Visits the logical or.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The left hand side of the logical OR.</param>
        /// <param name="getRhsFunc">Pass in our function to get the value of the second value if we need it.</param>
        /// <returns>
        /// The result of the operation.
        /// </returns>
        public object VisitLogicalOr(int sourceIndex, object lhs, Func<object> getRhsFunc)
        {
            // "" || "x" gives "x"; a truthy left side is returned without evaluating the right.
            if (this.ToBoolean(lhs))
            {
                return lhs;
            }

            object rhs = getRhsFunc();
            return rhs;
        }

        /// <summary>
        /// Visits the less than.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The lhs.</param>
        /// <param name="rhs">The RHS.</param>
        public object VisitLessThan(int sourceIndex, object lhs, object rhs)
        {
            bool isUndefined;
            int compareResult = this.RelationalCompare(lhs, rhs, out isUndefined);

            if (isUndefined)
            {
                return new QueryJsLiteralUndefined(sourceIndex);
            }

            return compareResult < 0;
        }

        /// <summary>
        /// Visits the greater than.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The lhs.</param>
        /// <param name="rhs">The RHS.</param>
        public object VisitGreaterThan(int sourceIndex, object lhs, object rhs)
        {
            bool isUndefined;
            int compareResult = this.RelationalCompare(lhs, rhs, out isUndefined);

            if (isUndefined)
            {
                return new QueryJsLiteralUndefined(sourceIndex);
            }

            return compareResult > 0;
        }

        /// <summary>
        /// Visits the greater than or equal.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The lhs.</param>
        /// <param name="rhs">The RHS.</param>
        public object VisitGreaterThanOrEqual(int sourceIndex, object lhs, object rhs)
        {
            bool isUndefined;
            int compareResult = this.RelationalCompare(lhs, rhs, out isUndefined);

            if (isUndefined)
            {
                return new QueryJsLiteralUndefined(sourceIndex);
            }

            return compareResult >= 0;
        }

        /// <summary>
        /// Visits the less than or equal.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="lhs">The lhs.</param>
        /// <param name="rhs">The RHS.</param>
        public object VisitLessThanOrEqual(int sourceIndex, object lhs, object rhs)
        {
            bool isUndefined;
            int compareResult = this.RelationalCompare(lhs, rhs, out isUndefined);

            if (isUndefined)
            {
                return new QueryJsLiteralUndefined(sourceIndex);
            }

            return compareResult <= 0;
        }

        /// <summary>
        /// Visits the get property value.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="propertyName">The property name.</param>
        public object VisitGetPropertyValue(int sourceIndex, object subject, object propertyName)
        {
            if (subject is QueryJsLiteralUndefined)
            {
                throw new QueryJsException(sourceIndex, "Attempted to get property of undefined object at " + sourceIndex.ToString());
            }
            else if (subject == null)
            {
                throw new QueryJsException(sourceIndex, "Attempted to get property of null object at " + sourceIndex.ToString());
            }

            object[] arrayObject = subject as object[];
            string propertyNameString = this.ToString(propertyName);

            if (arrayObject != null)
            {
                // "length" is checked first, so an array never treats "length" as an index.
                if (propertyNameString == "length")
                {
                    return ConvertToJavascriptTypeIfNeeded(arrayObject.Length);
                }

                double propertyIndex = this.ToNumber(propertyName);

                // The index must be a whole, non-negative number within range; "2" converts to 2,
                // while 1.5, -1 or "x" give undefined instead of throwing.
                if (double.IsNaN(propertyIndex) || propertyIndex < 0 || propertyIndex >= arrayObject.Length || propertyIndex % 1 != 0)
                {
                    return new QueryJsLiteralUndefined(sourceIndex);
                }

                return this.ConvertToJavascriptTypeIfNeeded(arrayObject[(int)propertyIndex]);
            }

            string stringObject = subject as string;

            if (stringObject != null && propertyNameString == "length")
            {
                return ConvertToJavascriptTypeIfNeeded(stringObject.Length);
            }

            IDictionary dictionary = subject as IDictionary;
            if (dictionary != null)
            {
                // The key is looked up as the evaluated object, not its string form, so a
                // string-keyed dictionary such as Settings matches only string property names.
                if (!dictionary.Contains(propertyName))
                {
                    return new QueryJsLiteralUndefined(sourceIndex);
                }

                return ConvertToJavascriptTypeIfNeeded(dictionary[propertyName]);
            }

            var dynamicObject = subject as IDynamicObject;
            if (dynamicObject != null)
            {
                // This special name is answered only for objects whose identifying value is an
                // int, returned as an invariant-culture string.
                if (propertyNameString == "selmevexCoreId")
                {
                    object identifyingObject = dynamicObject.UniqueId.IdentifyingObject;
                    if (identifyingObject is int)
                    {
                        return ((int)identifyingObject).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        throw new QueryJsException(sourceIndex, $"The {propertyNameString} property is not available on {dynamicObject.ObjectType.DisplayName} objects.");
                    }
                }

                DynamicObjectTypeId objectTypeId = dynamicObject.ObjectType.Id;
                DynamicAttributeId attributeId = this.GetAttributeId(objectTypeId, propertyName);
                return this.InternalGetAttributeValue(sourceIndex, objectTypeId,  attributeId, dynamicObject, false);
            }

            // Any other colour property name matches no case and falls through to the DataTable
            // check below, which throws.
            if (subject is Color)
            {
                Color color = (Color)subject;
                int red = color.R;
                int green = color.G;
                int blue = color.B;

                switch (propertyNameString)
                {
                    case "hex":
                        return string.Format("#{0:X2}{1:X2}{2:X2}", red, green, blue);
                    case "rgb":
                        return string.Format("{0}, {1}, {2}", red, green, blue);
                    case "array":
                        // The channels stay ints here; reading them by index converts them to
                        // double.
                        return new object[] { red, green, blue, color.A };
                }
            }

            if (subject is DateTime)
            {
                DateTime propertyDateTime = (DateTime)subject;
                switch (propertyNameString)
                {
                    case "year":
                        return ConvertToJavascriptTypeIfNeeded(propertyDateTime.Year);
                    case "month":
                        return ConvertToJavascriptTypeIfNeeded(propertyDateTime.Month);
                    case "day":
                        return ConvertToJavascriptTypeIfNeeded(propertyDateTime.Day);
                    case "hour":
                        return ConvertToJavascriptTypeIfNeeded(propertyDateTime.Hour);
                    case "minute":
                        return ConvertToJavascriptTypeIfNeeded(propertyDateTime.Minute);
                    case "second":
                        return ConvertToJavascriptTypeIfNeeded(propertyDateTime.Second);
                    default:
                        throw new QueryJsException(sourceIndex, $"'{propertyNameString}' is not a supported DateTime property.");
                }
            }

            IPdfTemplateSettings pdfSettings = subject as IPdfTemplateSettings;
            if (pdfSettings != null)
            {
                switch (propertyNameString)
                {
                    case "TemplateFile":
                        return pdfSettings.TemplateFile;
                    case "JavaScriptFile":
                        return pdfSettings.JavaScriptFile;
                    case "AttachedFiles":
                        // A null file-name list yields null rather than an empty array.
                        return pdfSettings.AttachedFileNames?.Cast<object>().ToArray();
                    case "EmbeddedFiles":
                        return pdfSettings.EmbeddedFileNames?.Cast<object>().ToArray();
                    default:
                        throw new QueryJsException(sourceIndex, $"'{propertyNameString}' is not a supported PDF Template Settings property.");
                }
            }

            DataRow row = subject as DataRow;
            if (row != null)
            {
                // A row given directly is read as is and does not change TableRow or
                // TableRowCount.
                return ConvertToJavascriptTypeIfNeeded(GetCellValueFromRow(sourceIndex, propertyNameString, row));
            }

            DataTable table = subject as DataTable;
            if (table == null)
            {
                // Every subject type not handled above ends here, including numbers, booleans and
                // colours with unknown property names.
                throw new QueryJsException(sourceIndex, "Expected DataTable at " + sourceIndex.ToString() + ". Instead, the type was " + subject.GetType().Name);
            }

            // The number of table rows is retrieved only when the first attribute is retrieved.
            this.TableRowCount = Math.Max(this.TableRowCount, table.Rows.Count);
            // TableRowNumber is one-based, so row 1 reads Rows[0]. The line above raises
            // TableRowCount to the largest table seen, never lowering it. With TableRowNumber 3
            // and a two-row table, the index is 2 and the result is undefined rather than an
            // exception.
            int rowIndex = this.TableRowNumber - 1;
            if (rowIndex >= table.Rows.Count)
            {
                return new QueryJsLiteralUndefined(sourceIndex);
            }

            row = table.Rows[rowIndex];
            this.TableRow = row;
            return ConvertToJavascriptTypeIfNeeded(GetCellValueFromRow(sourceIndex, propertyNameString, row));
        }

        private object GetCellValueFromRow(int sourceIndex, string columnName, DataRow row)
        {
            if (!row.Table.Columns.Contains(columnName))
            {
                // As with attributes, a missing column is reported once as a warning and reads as
                // undefined.
                warnings["The table column named '" + columnName + "' does not exist."] = true;
                return new QueryJsLiteralUndefined(sourceIndex);
            }

            object value = row[columnName];
            if (value is DBNull)
            {
                // Database nulls become script null.
                return null;
            }

            return value;
        }

        /// <summary>
        /// Visits the follow object reference.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="objectTypeId">The object type id.</param>
        public object VisitFollowObjectReference(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId)
        {
            var value = subject as IDynamicObject;
            if (value == null)
            {
                // A null or non-object subject fails here, before any reference is followed.
                throw new QueryJsException(sourceIndex, "Object reference is null, cannot follow object reference to " + StandardDynamicObjectTypes.TypeById(objectTypeId).DisplayName + " at " + sourceIndex.ToString());
            }

            return QueryJsHelpers.GetQueryJsSourceObject(value, objectTypeId);
        }

        /// <summary>
        /// Visits the throw.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="message">The message.</param>
        public object VisitThrow(int sourceIndex, object message)
        {
            throw new QueryJsException(sourceIndex, this.ToString(message));
        }

        /// <summary>
        /// Visits the hyperlink.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="link">The link.</param>
        /// <param name="text">The text.</param>
        /// <returns>
        /// The hyperlink.
        /// </returns>
        public object VisitHyperlink(int sourceIndex, object link, object text)
        {
            // A link or text that is not a string becomes null.
            return new Hyperlink(link as string, text as string, string.Empty);
        }

        /// <summary>
        /// Visits Map
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The subject.</param>
        public object VisitMap(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            var collection = subject as object[];
            if (collection == null)
            {
                throw new QueryJsException(sourceIndex, "The context provided to the map function must be an array.");
            }

            if (parameterNames.Length == 0)
            {
                throw new QueryJsException(sourceIndex, "No parameters were supplied to the map function!");
            }

            var toReturn = new List<object>();
            this.AddStackFrame();
            try
            {
                // The third parameter is bound once to the whole array, the second to the index as
                // a double.
                if (parameterNames.Length > 2)
                {
                    this.SetVariable(parameterNames[2], collection);
                }

                for (int i = 0; i < collection.Length; i++)
                {

                    // Elements are converted before binding, so int elements reach the callback as
                    // doubles.
                    this.SetVariable(parameterNames[0], this.ConvertToJavascriptTypeIfNeeded(collection[i]));
                    if (parameterNames.Length > 1)
                    {
                        this.SetVariable(parameterNames[1], this.ConvertToJavascriptTypeIfNeeded(i));
                    }

                    // Results are collected as the callback returns them, with no further
                    // conversion.
                    toReturn.Add(userFunction());
                }
            }
            finally
            {
                this.PopStackFrame();
            }

            return toReturn.ToArray();
        }

        /// <summary>
        /// Visits the reduce.
        /// </summary>
        public object VisitReduce(int sourceIndex, string[] parameterNames, object subject, object initialValue, Func<object> userFunction)
        {
            var collection = subject as object[];
            if (collection == null)
            {
                throw new QueryJsException(sourceIndex, "The context provided to the reduce function must be an array.");
            }

            this.AddStackFrame();
            try
            {
                // The array parameter is bound only when exactly four names are given.
                // parameterNames[1] is read unconditionally, so the callback needs at least two
                // names.
                if (parameterNames.Length == 4)
                {
                    this.SetVariable(parameterNames[3], collection);
                }

                // Without an initial value the first element seeds the accumulator and the loop
                // starts at 1. Summing [1,2,3] gives 1, then 3, then 6.
                if (collection.Length > 0)
                {
                    // Determine if we're using the initial value, or the first value of the collection as the start of our reduce.
                    int startIndex = initialValue is QueryJsLiteralUndefined ? 1 : 0;

                    // Start accumulator with our initial value.
                    this.SetVariable(parameterNames[0], this.ConvertToJavascriptTypeIfNeeded(startIndex == 1 ? collection[0] : initialValue));

                    // Start reduce from evaluation array.
                    for (int i = startIndex; i < collection.Length; i++)
                    {
                        // Enumeration parameters.
                        this.SetVariable(parameterNames[1], this.ConvertToJavascriptTypeIfNeeded(collection[i]));

                        if (parameterNames.Length > 2)
                        {
                            this.SetVariable(parameterNames[2], this.ConvertToJavascriptTypeIfNeeded(i));
                        }

                        // Invoke user function to each element.
                        this.SetVariable(parameterNames[0], userFunction());
                    }
                }
                else
                {
                    if (initialValue is QueryJsLiteralUndefined)
                    {
                        throw new QueryJsException(sourceIndex, "Error:  Array is empty and initialValue was not provided.");
                    }
                    else
                    {
                        // On an empty array the initial value is returned as given, without
                        // calling the callback.
                        return initialValue;
                    }
                }

                // The accumulator is read back before the finally pops its frame.
                return GetVariable(parameterNames[0]);
            }
            finally
            {
                this.PopStackFrame();
            }
        }

        /// <summary>
        /// Visits the filter.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The subject.</param>
        public object VisitFilter(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            var collection = subject as object[];
            if (collection == null)
            {
                throw new QueryJsException(sourceIndex, "The context provided to the filter function must be an array.");
            }

            if (parameterNames.Length == 0)
            {
                throw new QueryJsException(sourceIndex, "No parameters were supplied to the filter function!");
            }

            var filteredResults = new List<object>();
            this.AddStackFrame();
            try
            {
                if (parameterNames.Length > 2)
                {
                    this.SetVariable(parameterNames[2], collection);
                }

                for (int i = 0; i < collection.Length; i++)
                {
                    this.SetVariable(parameterNames[0], this.ConvertToJavascriptTypeIfNeeded(collection[i]));
                    if (parameterNames.Length > 1)
                    {
                        this.SetVariable(parameterNames[1], this.ConvertToJavascriptTypeIfNeeded(i));
                    }

                    if (this.ToBoolean(userFunction()))
                    {
                        // The unconverted element is kept, so the output holds the original CLR
                        // values.
                        filteredResults.Add(collection[i]);
                    }
                }
            }
            finally
            {
                this.PopStackFrame();
            }

            return filteredResults.ToArray();
        }

        /// <summary>
        /// Visits the reverse.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The subject.</param>
        public object VisitReverse(int sourceIndex, object subject)
        {
            if (!(subject is object[] collection))
            {
                throw new QueryJsException(sourceIndex, "The context provided to the reverse function must be an array.");
            }

           return collection.Reverse().ToArray();
        }

       /// <summary>
       /// Visits the sort.
       /// </summary>
       /// <param name="sourceIndex">The source index.</param>
       /// <param name="subject">The subject.</param>
        public object VisitSort(int sourceIndex, string[] parameterNames, object subject, Func<object> compareFunction)
        {
            var collection = subject as object[];
            if (collection == null)
            {
                throw new QueryJsException(sourceIndex, "The context provided to the sort function must be an array.");
            }

            if (parameterNames.Length != 2)
            {
                throw new QueryJsException(sourceIndex, "Two parameters must be specified by the compareFunction.");
            }

            // Sorting works on a copy, leaving the source array unchanged.
            object[] sortedArray = new object[collection.Length];
            collection.CopyTo(sortedArray, 0);

            this.AddStackFrame();
            try
            {
                // Array.Sort is not stable, so elements that compare equal may change order.
                Array.Sort(sortedArray, (x, y) =>
                {
                    // Undefined values go to the end without calling the user comparator.
                    if (x is QueryJsLiteralUndefined && y is QueryJsLiteralUndefined)
                    {
                        return 0;
                    }

                    if (x is QueryJsLiteralUndefined)
                    {
                        return 1;
                    }

                    if (y is QueryJsLiteralUndefined)
                    {
                        return -1;
                    }

                    this.SetVariable(parameterNames[0], this.ConvertToJavascriptTypeIfNeeded(x));
                    this.SetVariable(parameterNames[1], this.ConvertToJavascriptTypeIfNeeded(y));
                    // Only the sign of the comparator result matters, so 0.4 counts as greater and
                    // -0.6 as less; NaN counts as equal.
                    double compareResult = this.ToNumber(compareFunction());
                    return double.IsNaN(compareResult) ? 0 : Math.Sign(compareResult);
                });
            }
            finally
            {
                this.PopStackFrame();
            }

            return sortedArray.ToArray();
        }

        /// <summary>
        /// Gets all of the rows in a data table.
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The subject.</param>
        public object VisitGetRows(int sourceIndex, object subject)
        {
            var table = subject as DataTable;
            if (table == null)
            {
                throw new QueryJsException(sourceIndex, "The context provided to the getRows function must be a table.");
            }

            // Rows come back as DataRow objects, whose property reads go to GetCellValueFromRow.
            var rows = table.Rows.Cast<object>().ToArray();
            return rows;
        }

        /// <summary>
        /// Visits FindIndex
        /// </summary>
        /// <param name="sourceIndex">The source index.</param>
        /// <param name="subject">The subject.</param>
        public object VisitFindIndex(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            var collection = subject as object[];
            if (collection == null)
            {
                throw new QueryJsException(sourceIndex, "The context provided to the indexOf function must be an array.");
            }

            if (parameterNames.Length == 0)
            {
                throw new QueryJsException(sourceIndex, "No parameters were supplied to the indexOf function!");
            }

            this.AddStackFrame();
            try
            {
                if (parameterNames.Length > 2)
                {
                    this.SetVariable(parameterNames[2], collection);
                }

                for (int i = 0; i < collection.Length; i++)
                {
                    this.SetVariable(parameterNames[0], this.ConvertToJavascriptTypeIfNeeded(collection[i]));
                    if (parameterNames.Length > 1)
                    {
                        this.SetVariable(parameterNames[1], this.ConvertToJavascriptTypeIfNeeded(i));
                    }

                    if (this.ToBoolean(userFunction()))
                    {
                        // The first match wins; the index is returned as a double.
                        return this.ConvertToJavascriptTypeIfNeeded(i);
                    }
                }
            }
            finally
            {
                this.PopStackFrame();
            }

            // When nothing matches, -1 is returned as a double, like a found index.
            return -1d;
        }

        /// <summary>
        /// Gets or sets the object context.
        /// </summary>
        /// <value>
        /// The object context.
        /// </value>
        public object ObjectContext
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the record number.
        /// </summary>
        /// <value>
        /// The record number.
        /// </value>
        public int RecordNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the record count.
        /// </summary>
        /// <value>
        /// The record count.
        /// </value>
        public int RecordCount
        {
            get;
            set;
        }

        public object[] Records { get; set; }
        
        /// <summary>
        /// Gets or sets the table row number.
        /// </summary>
        /// <value>
        /// The table row number.
        /// </value>
        public int TableRowNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the table row count.
        /// </summary>
        /// <value>
        /// The table row count.
        /// </value>
        public int TableRowCount
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the page number.
        /// </summary>
        /// <value>
        /// The page number.
        /// </value>
        public int PageNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the page count.
        /// </summary>
        /// <value>
        /// The page count.
        /// </value>
        public int PageCount
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public Dictionary<string, object> Settings
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the table row to use if the script is evaluating against a table.
        /// </summary>
        /// <value>
        /// The table row.
        /// </value>
        public DataRow TableRow
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the warnings collected by this <see cref="QueryJsInterpreter"/>.
        /// </summary>
        /// <value>
        ///   The warnings, one per line, or <c>null</c> if there are none.
        /// </value>
        public string Warning
        {
            get
            {
                string returnString = null;
                // Warnings are joined with CRLF; the result is null when there are none.
                foreach (string warning in this.warnings.Keys)
                {
                    if (returnString == null)
                    {
                        returnString = string.Empty;
                    }
                    else if (returnString.Length > 0)
                    {
                        returnString += "\r\n";
                    }

                    returnString += warning;
                }

                return returnString;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the script at some point produced an undefined output.
        /// </summary>
        /// <value>
        /// <c>true</c> if had an undefined output; otherwise, <c>false</c>.
        /// </value>
        public bool HadUndefinedValueOutput { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether undefined output should be tracked.
        /// </summary>
        /// <value>
        /// <c>true</c> if the system should track undefined output; otherwise, <c>false</c>.
        /// </value>
        public bool TrackUndefinedOutput { get; set; }

        /// <summary>
        /// Tests if the JS value is true (truthy value).  See:
        /// https://developer.mozilla.org/en-US/docs/JavaScript_basics_for_C_--_JScript.NET_programmers
        /// </summary>
        /// <param name="originalValue">The value.</param>
        public bool ToBoolean(object originalValue)
        {
            if (originalValue is QueryJsLiteralUndefined)
            {
                return false;
            }

            if (originalValue == null)
            {
                return false;
            }

            if (originalValue is Boolean)
            {
                return (Boolean)originalValue;
            }

            if (originalValue is Double)
            {
                Double d = (Double)originalValue;
                return d != 0 && !Double.IsNaN(d);
            }

            string s = originalValue as string;
            // Besides false, null, undefined, 0, NaN and "", every value is truthy, including
            // empty arrays and objects.
            return s == null || s != ""; 
        }

        /// <summary>
        /// Converts any value to a number. See the following sources.
        /// https://www.w3schools.com/js/js_type_conversion.asp
        /// https://ecma-international.org/ecma-262/5.1/#sec-9.3
        /// </summary>
        /// <param name="originalValue">The value to convert.</param>
        private double ToNumber(object originalValue)
        {
            if (originalValue is QueryJsLiteralUndefined)
            {
                return double.NaN;
            }

            if (originalValue == null)
            {
                return 0;
            }

            if (originalValue is bool)
            {
                return (bool)originalValue == false ? 0 : 1;
            }

            if (originalValue is double)
            {
                return (double)originalValue;
            }

            string s = originalValue as string;
            if (s != null)
            {
                double parsedValue;
                // Surrounding whitespace, a leading sign, a decimal point and an exponent are
                // accepted, so "-3" and "1e3" parse, while "1,000" and "" give NaN.
                if (Double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedValue))
                    {
                    return parsedValue;
                    }

                return double.NaN;
            }

            // Other types go through ToPrimitive: an int 5 becomes 5.0, and an object becomes
            // "[object Object]", which gives NaN.
            return this.ToNumber(ToPrimitive(originalValue));
        }

        /// <summary>
        /// Converts any value to an Int32. See the following sources.
        /// https://www.w3schools.com/js/js_type_conversion.asp
        /// https://ecma-international.org/ecma-262/5.1/#sec-9.3
        /// </summary>
        /// <param name="originalValue">The value to convert.</param>
        private int ToInt32(object originalValue)
        {
            double toNumber = this.ToNumber(originalValue);

            if (toNumber == double.NaN)
            {
                return 0;
            }

            if (toNumber == double.PositiveInfinity || toNumber == double.NegativeInfinity)
            {
                return 0;
            }

            try
            {
                // Convert.ToInt32 rounds to the nearest integer with ties to even: 2.5 gives 2,
                // 3.5 gives 4 and -1.7 gives -2. NaN and out-of-range values throw
                // OverflowException, which becomes 0.
                return Convert.ToInt32(toNumber);
            }
            catch (OverflowException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Converts the value into a string.  This will convert booleans to
        /// "true" or "false" instead of the C# convention of "True" or "False".
        /// </summary>
        /// <param name="originalValue">The value to convert.</param>
        private string ToString(object originalValue)
        {
            if (originalValue is QueryJsLiteralUndefined)
            {
                return "undefined";
            }

            if (originalValue == null)
            {
                return "null";
            }
            
            if (originalValue is bool)
            {
                return (bool)originalValue == false ? "false" : "true";
            }

            string stringObject = originalValue as string;
            if (stringObject != null)
            {
                return stringObject;
            }

            object[] arrayObject = originalValue as object[];
            if (arrayObject != null)
            {
                // Array elements are joined with commas and nested arrays flatten: [1, [2, 3]]
                // gives "1,2,3", and a null element prints as "null".
                return string.Join(",", arrayObject.Select(ToString));
            }

            if (originalValue is double)
            {
                double doubleValue = (double)originalValue;
                if (double.IsNaN(doubleValue))
                {
                    return "NaN";
                }

                if (double.IsInfinity(doubleValue))
                {
                    // Both positive and negative infinity print as "Infinity".
                    return "Infinity";
                }

                // The round-trip format keeps full precision and drops a whole number's decimal
                // point: 3.0 gives "3" and 0.1 gives "0.1".
                return doubleValue.ToString("R", CultureInfo.InvariantCulture);
            }

            if (originalValue is DateTime)
            {
                return ((DateTime)originalValue).ToString(CultureInfo.InvariantCulture);
            }

            // LinkingText supplies its own text and is not reduced to "[object Object]".
            if (originalValue is LinkingText)
            {
                return (originalValue as LinkingText).ToString();
            }

            // Any other value is printed through its primitive: numeric CLR types as numbers,
            // everything else as "[object Object]".
            return this.ToString(this.ToPrimitive(originalValue));
        }

        /// <summary>
        /// Converts a value to its primitive type.
        /// </summary>
        /// <param name="originalValue">The original value.</param>
        private object ToPrimitive(object originalValue)
        {
            if (originalValue is QueryJsLiteralUndefined || 
                originalValue == null || 
                originalValue is bool || 
                originalValue is double || 
                originalValue is string)
            {
                return originalValue;
            }

            if (originalValue is LinkingText)
            {
                return (originalValue as LinkingText).ToString();
            }

            if (!(originalValue is ICadEntity))
            {
                try
                {
                    return Convert.ToDouble(originalValue);
                }
                catch (FormatException)
                {
                }
                catch (InvalidCastException)
                {
                }
                catch (OverflowException)
                {
                }
            }

            // This sentinel string is what IsObject uses to recognise an object.
            return QueryJsInterpreter.ObjectPrimitiveString;
        }

        /// <summary>
        /// Converts the type if needed.
        /// </summary>
        /// <param name="value">The value.</param>
        private object ConvertToJavascriptTypeIfNeeded(object value)
        {
            // Every integral and floating CLR type is widened to double so that arithmetic,
            // equality and typeof see a single number type.
            if (value == null)
            {
                return null;
            }

            if (value is Int32)
            {
                return Convert.ToDouble((Int32)value);
            }

            if (value is Single)
            {
                return Convert.ToDouble((Single)value);
            }

            if (value is Int64)
            {
                return Convert.ToDouble((Int64)value);
            }

            if (value is Byte)
            {
                return Convert.ToDouble((Byte)value);
            }

            if (value is Decimal)
            {
                return Convert.ToDouble((Decimal)value);
            }

            if (value is SByte)
            {
                return Convert.ToDouble((SByte)value);
            }

            if (value is Int16)
            {
                return Convert.ToDouble((Int16)value);
            }

            if (value is UInt32)
            {
                return Convert.ToDouble((UInt32)value);
            }

            if (value is UInt64)
            {
                return Convert.ToDouble((UInt64)value);
            }

            if (value is UInt16)
            {
                return Convert.ToDouble((UInt16)value);
            }

            // A char becomes a one-character string.
            if (value is char)
            {                             
                return value.ToString();
            }

            return value;
        }

        /// <summary>
        /// Determines whether the specified object is an object.  This mimics the typeof method in JS.
        /// </summary>
        /// <param name="o">The object.</param>
        private bool IsObject(object o)
        {                                                
            // Strings are excluded so that the literal text "[object Object]" is not classed as an
            // object.
            return !(o is string) && Equals(ToPrimitive(o), QueryJsInterpreter.ObjectPrimitiveString);
        }

        private JsType GetType(object o)
        {
            if (o == null)
            {
                return JsType.Null;
            }

            if (o is QueryJsLiteralUndefined)
            {
                return JsType.Undefined;
            }

            if (o is string)
            {
                return JsType.String;
            }

            if (o is LinkingText)
            {
                return JsType.String;
            }

            if (this.IsObject(o))
            {
                return JsType.Object;
            }

            if (o is double)
            {
                return JsType.Number;
            }

            return JsType.Unknown;
        }

        private int RelationalCompare(object lhs, object rhs, out bool isUndefined)
        {
            // See:
            // http://www.ecma-international.org/ecma-262/5.1/#sec-11.8.5
            // http://dev.w3.org/html5/spec-preview/relational-operators.html

            isUndefined = false;

            // Step 4.
            object pLhs = this.ToPrimitive(lhs);
            object pRhs = this.ToPrimitive(rhs);

            // Step 7 and 8.
            if (!(pLhs is string && pRhs is string))
            {
                double x = this.ToNumber(pLhs);
                double y = this.ToNumber(pRhs);

                if (double.IsNaN(x) || double.IsNaN(y))
                {
                    // A NaN on either side makes the relational operators return undefined, which
                    // is falsy.
                    isUndefined = true;
                    return 0;
                }

                if (x < y)
                {
                    return -1;
                }
                else if (x > y)
                {
                    return 1;
                }
                else
                {
                    return 0;
                } 
            }

            // Text comparison is ordinal and ignores case: "a" <= "A" is true, and "abc" < "ABD"
            // is true.
            return string.Compare((string)pLhs, (string)pRhs, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets a value between 0 and 255 inclusive.
        /// </summary>
        /// <param name="originalValue">The original value.</param>
        private int GetSafeColorChannelValue(object originalValue)
        {
            // Channels are clamped to 0..255: -5 gives 0, 300 gives 255 and 12.6 rounds to 13. NaN
            // fails both comparisons and ends as 0 through ToInt32.
            double d = this.ToNumber(originalValue);
            if (d < 0)
            {
                return 0;
            }
            else if (d > 255)
            {
                return 255;
            }

            // Values within 0..255 still go through ToInt32, which rounds rather than truncates.
            return this.ToInt32(originalValue);
        }

        /// <summary>
        /// Resets the table data.
        /// </summary>
        public void ResetTableData()
        {
            // Row numbering starts at 1, matching the one-based lookup in VisitGetPropertyValue.
            this.TableRowNumber = 1;
            this.TableRowCount = 0;
            this.TableRow = null;
        }

        /// <summary>
        /// Moves to the next row of data.
        /// </summary>
        /// <returns>
        /// True if there is another row of data, false if there isn't.
        /// </returns>
        public bool NextTableRecord()
        {
            // Clearing the row here makes the next table property read fetch the row for the new
            // TableRowNumber.
            this.TableRow = null;  // Forget the current row.

            // TableRowCount is raised only when a property is read on a DataTable. After
            // ResetTableData it is 0, so this returns false until a script has read a table cell
            // at least once.
            if (this.TableRowNumber < this.TableRowCount)
            {
                this.TableRowNumber++;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds a new stack frame.
        /// </summary>
        public void AddStackFrame()
        {
            this.stack.Push(new Dictionary<string, object>());
        }

        /// <summary>
        /// Pops the stack frame.
        /// </summary>
        public void PopStackFrame()
        {
            this.stack.Pop();
        }

        /// <summary>
        /// Sets the variable on the current stack frame.
        /// </summary>
        /// <param name="variableName">Name of the variable.</param>
        /// <param name="value">The value.</param>
        public void SetVariable(string variableName, object value)
        {
            // Callbacks such as map, filter and replace push a frame before setting their
            // parameters, so this only throws when SetVariable is called outside any frame.
            if (this.stack.Count == 0)
            {
                throw new QueryJsException(0, "Cannot set variable because there is no stack frame!");
            }

            // Assignment always goes to the top frame. An outer frame's variable of the same name
            // is left untouched and becomes visible again after the pop.
            this.stack.Peek()[variableName] = value;
        }

        /// <summary>
        /// Gets the variable from the topmost stack frame containing the variable.
        /// </summary>
        /// <param name="variableName">The name.</param>
        public object GetVariable(string variableName)
        {
            if (this.stack.Count == 0)
            {
                throw new QueryJsException(0, "Cannot get variable named '" + variableName + "' because there is nothing on the stack!");
            }

            // Stack<T> enumerates from the most recently pushed frame first. A name set in an
            // inner callback frame therefore hides the same name in outer frames until that frame
            // is popped.
            foreach (Dictionary<string, object> frame in this.stack)
            {
                object value;
                if (frame.TryGetValue(variableName, out value))
                {
                    return value;
                }
            }

            // An unset name yields undefined at source index 0 rather than an error; only an empty
            // stack throws.
            return new QueryJsLiteralUndefined(0);
        }

        /// <summary>
        /// The JavaScript types a value can have.
        /// </summary>
        private enum JsType
        {
            Unknown = 0,
            Null = 1,
            Undefined = 2,
            Number = 3,
            String = 4,
            Object = 5,
        }
    }
}
