using System;
using System.Collections;
using System.Collections.Generic;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Formats;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// State builds up across Interpret calls: nothing here clears the warnings, and the
    /// undefined-output flag stays true once set, so Warning and HadUndefinedValueOutput reflect
    /// every statement this instance has interpreted so far.
    /// </summary>
    public class QueryJsInterpreter : IQueryJsAstNodeVisitor
    {
        /// <summary>
        /// Coarse script type tags used only by strict equality to reject operands of different
        /// kinds; there is no Boolean tag, so bool and any host value that converts to a number,
        /// such as a boxed int, are tagged Unknown.
        /// </summary>
        private enum JsType
        {
            Unknown,
            Null,
            Undefined,
            Number,
            String,
            Object
        }

        #region // fields

        /// <summary>
        /// Resolves an attribute name within an object type to its id; DynamicAttributeId.InvalidId
        /// means the name is unknown, which GetAttributeId records as a warning.
        /// </summary>
        private readonly Func<DynamicObjectTypeId, string, DynamicAttributeId> getAttributeIdFunc;
        /// <summary>
        /// Reads an attribute value from an object; any exception it throws is rewrapped as a
        /// QueryJsException, and a DeletedAttributeValue result is read as undefined.
        /// </summary>
        private readonly Func<IDynamicObject, DynamicAttributeId, object> getAttributeValueFunc;
        /// <summary>
        /// Supplies the object used when a dynamic-object reference is evaluated at top level
        /// rather than derived from ObjectContext.
        /// </summary>
        private readonly Func<DynamicObjectTypeId, IDynamicObject> getTopLevelObjectFunc;
        /// <summary>
        /// Renders an image of a view or process-step object from width, height and the red, green
        /// and blue background channels, in that argument order; a null delegate makes getImage
        /// fail.
        /// </summary>
        private readonly Func<IDynamicObject, int, int, int, int, int, Bitmap> generateImageFunc;
        /// <summary>
        /// Returns all objects of a type; also the source of the workspace object (its first
        /// element) and of component-scoped collections, which are filtered from it.
        /// </summary>
        private readonly Func<DynamicObjectTypeId, IEnumerable<IDynamicObject>> getObjectCollectionFunc;
        private readonly Func<DynamicObjectTypeId, string[]> getAttributeNamesFunc;
        /// <summary>
        /// Types Interpret may return without conversion; only the keys matter, and each value is
        /// always true. Consulted only while allowAnyReturnType is false.
        /// </summary>
        private readonly Dictionary<Type, bool> allowedReturnTypes = new Dictionary<Type, bool>();
        /// <summary>
        /// Renders an annotation to a bitmap; a null delegate makes getAnnotationImage fail, and an
        /// exception it throws turns into a null result.
        /// </summary>
        private readonly Func<ICadGdtAnnotation, Bitmap> generateAnnotationImageFunc;
        /// <summary>
        /// Used as a set keyed by the full message text, so repeating the same missing attribute or
        /// column produces one warning line, not one per lookup.
        /// </summary>
        private readonly Dictionary<string, bool> warnings = new Dictionary<string, bool>();
        /// <summary>
        /// Variable scopes: SetVariable writes only to the top frame and GetVariable searches from
        /// the top frame down, so a callback parameter shadows an outer variable of the same name.
        /// </summary>
        private readonly Stack<Dictionary<string, object>> stack = new Stack<Dictionary<string, object>>();
        
        #endregion

        #region // constructor

        /// <summary>
        /// Only stores the delegates; none is checked here, and only getImage and
        /// getAnnotationImage test theirs before use. A new instance has an empty allowed-type set
        /// with any-type disabled, so Interpret throws for every result until SetAllowedReturnTypes
        /// with at least one type or AllowAnyReturnType is called.
        /// </summary>
        public QueryJsInterpreter(Func<DynamicObjectTypeId, string, DynamicAttributeId> getAttributeIdFunc,
                                  Func<IDynamicObject, DynamicAttributeId, object> getAttributeValueFunc,
                                  Func<IDynamicObject, int, int, int, int, int, Bitmap> generateImageFunc,
                                  Func<DynamicObjectTypeId, IDynamicObject> getTopLevelObjectFunc,
                                  Func<DynamicObjectTypeId, IEnumerable<IDynamicObject>> getObjectCollectionFunc,
                                  Func<DynamicObjectTypeId, string[]> getAttributeNamesFunc,
                                  Func<ICadGdtAnnotation, Bitmap> generateAnnotationImageFunc)
        {
            // Undefined results are recorded by default; the property can switch this off before
            // interpreting.
            TrackUndefinedOutput = true;
            this.getAttributeIdFunc = getAttributeIdFunc;
            this.getAttributeValueFunc = getAttributeValueFunc;
            this.generateImageFunc = generateImageFunc;
            this.getObjectCollectionFunc = getObjectCollectionFunc;
            this.getAttributeNamesFunc = getAttributeNamesFunc;
            this.generateAnnotationImageFunc = generateAnnotationImageFunc;
            this.getTopLevelObjectFunc = getTopLevelObjectFunc;
        }

        #endregion

        #region // other methods

        /// <summary>
        /// Replaces the whole allowed set and turns conversion on. Passing the same type twice
        /// makes Dictionary.Add throw ArgumentException, and passing no types leaves the set empty,
        /// after which every Interpret call ends in an exception.
        /// </summary>
        public void SetAllowedReturnTypes(params Type[] types)
        {
            this.allowAnyReturnType = false;
            this.allowedReturnTypes.Clear();
            foreach (var type in types)
            {
                this.allowedReturnTypes.Add(type, true);
            }
        }

        /// <summary>
        /// Turns the conversion step in Interpret off; the set is cleared so a later
        /// SetAllowedReturnTypes starts from nothing.
        /// </summary>
        public void AllowAnyReturnType()
        {
            this.allowedReturnTypes.Clear();
            this.allowAnyReturnType = true;
        }

        /// <summary>
        /// Evaluates the tree through this visitor, then applies the return-type policy in a fixed
        /// priority: null passes if any allowed type is a reference type; a result whose exact
        /// runtime type is allowed passes unchanged (a subclass does not match); otherwise it is
        /// converted to string, then bool, then double, taking the first that is allowed. Example:
        /// allowed {double, string} and a result of true gives "true", because string is tried
        /// before double.
        /// </summary>
        public object Interpret(QueryJsAstNode statement)
        {
            object result = statement.Accept(this);
            // The flag is set before conversion, so it is recorded even when the undefined value
            // is then turned into the text "undefined".
            if (result is QueryJsLiteralUndefined && this.TrackUndefinedOutput)
            {
                this.hadUndefinedValueOutput = true;
            }

            if (!this.allowAnyReturnType)
            {                
                // With string allowed, a null result comes back as null here rather than as
                // "null", since string is a reference type.
                if (result == null &&
                    this.allowedReturnTypes.Any(t => !t.Key.IsValueType))
                {
                    return null;
                }
                else if (result != null &&
                         this.allowedReturnTypes.ContainsKey(result.GetType()))
                {
                    return result;
                }
                else if (this.allowedReturnTypes.ContainsKey(typeof(string)))
                {
                    return ToString(result);
                }
                else if (this.allowedReturnTypes.ContainsKey(typeof(bool)))
                {
                    return ToBoolean(result);
                }
                else if (this.allowedReturnTypes.ContainsKey(typeof(double)))
                {
                    return ToNumber(result);
                }
                else if (result == null)
                {
                    throw new QueryJsException(statement.SourceIndex, "Return value is null and no other conversions are supported.");
                }
                else
                {
                    throw new QueryJsException(statement.SourceIndex, $"Return type is '{result.GetType().Name}'. That type is not allowed and no other conversions are supported.");
                }
            }

            return result;
        }

        /// <summary>
        /// Arrays concatenate into a new array: an array argument is spliced in, any other argument
        /// is appended as one element. In every other case both sides are turned into text.
        /// Example: [1,2].concat(3) gives [1,2,3], while "a".concat([1,2]) gives "a1,2" because the
        /// array joins with commas.
        /// </summary>
        public object VisitConcat(int sourceIndex, object evaluatedSubject, object evaluatedArg)
        {
            if (evaluatedSubject is object[] && evaluatedArg is object[])
            {
                return ((object[])evaluatedSubject).Concat((object[])evaluatedArg).ToArray();
            }
            else if (evaluatedSubject is object[])
            {
                return ((object[])evaluatedSubject).Concat(new object[] { evaluatedArg }).ToArray();
            }
            else
            {
                // Example: subject "x" with a null argument gives "xnull", and with an undefined
                // argument gives "xundefined".
                return ToString(evaluatedSubject) + (evaluatedArg == null ? "null" : ToString(evaluatedArg));
            }
        }

        /// <summary>
        /// The replacement arrives as the deferred getArg1 so that, in the callback form, it can be
        /// evaluated once per match with the parameter bound. No parameter names means a plain
        /// replacement evaluated once; exactly one name means a callback; more names throw. A null
        /// search returns the subject text without ever evaluating the replacement.
        /// </summary>
        public object VisitReplace(int sourceIndex, object subject, object arg0, Func<object> getArg1, string[] parameterNames)
        {
            var s = ToString(subject);
            if (arg0 == null)
            {
                return s;
            }

            // Javascript's built-in String.replace supports strings and RegExp literals.
            var regExp = arg0 as QueryJsRuntimeRegEx;
            
            if (parameterNames.Length == 0)
            {
                // no parameters specified, so this is using the 2-parameter overload
                var replacement = ToString(getArg1());
                if (regExp != null)
                {
                    string newValue = null;
                    // A count of 1 replaces only the first match unless the expression has the
                    // global flag; .NET substitution tokens such as $1 in the replacement text are
                    // expanded by Regex.Replace.
                    ExecuteRegExpWithTimeout(sourceIndex, () => newValue = regExp.Regex.Replace(s, replacement, regExp.IsGlobal ? int.MaxValue : 1));

                    return newValue;
                }
                else
                {
                    // A non-regex search is turned into text and only its first occurrence is
                    // replaced, whatever the replacement.
                    return GetSingleReplaceValue(s, arg0, searchText => replacement);
                }
            }
            else if (parameterNames.Length != 1)
            {
                throw new QueryJsException(sourceIndex, "Expected 1 parameter for the getReplacement function.");
            }
            else
            {
                var parameter = parameterNames[0];
                // A fresh frame holds the callback parameter so it cannot overwrite an outer
                // variable of the same name; the finally block pops it even when the callback
                // throws.
                AddStackFrame();
                try
                {
                    if (regExp != null)
                    {
                        // All matches are collected up front; if the Global flag is not set, only the first
                        // match is replaced.
                        // http://stackoverflow.com/questions/645493/first-regex-match-returned-repeatedly
                        // The ToArray() makes sure that all matches are evaluated inside the timed operation.
                        var result = "";
                        // lastIndex marks the end of the previous match so the text between
                        // matches is copied verbatim. Example: "a1b2" with a global \d and a
                        // callback returning "#": the first match adds "a#" and sets lastIndex 2,
                        // the second adds "b#" and sets 4, which equals the length, so the result
                        // is "a#b#".
                        int lastIndex = 0;
                        Match[] matches = null;
                        ExecuteRegExpWithTimeout(sourceIndex, () => matches = matches = regExp.Regex.Matches(s).Cast<Match>().ToArray());

                        foreach (var match in matches)
                        {
                            var matchValue = match.ToString();
                            // The callback receives only the full matched text; capture groups are
                            // not passed to it.
                            SetVariable(parameter, matchValue);
                            var replacedValue = ToString(getArg1());
                            var textProcessed = s.Substring(lastIndex, match.Index - lastIndex);
                            result += textProcessed + replacedValue;
                            lastIndex = match.Index + match.Length;

                            // Without the global flag the loop stops after one match, and the rest
                            // of the string, later matches included, is appended unchanged by the
                            // remainder step.
                            if (!regExp.IsGlobal)
                            {
                                break;
                            }
                        }
                        var textRemaining = lastIndex < s.Length ? s.Substring(lastIndex) : "";
                        return result + textRemaining;
                    }
                    else
                    {
                        // The callback runs at most once, and only when the search text is found.
                        return GetSingleReplaceValue(s, arg0, searchText =>
                        {
                            SetVariable(parameter, searchText);
                            return ToString(getArg1());
                        });
                    }
                }
                finally
                {
                    PopStackFrame();
                }
            }
        }

        /// <summary>
        /// Locates the first occurrence with an InvariantCulture comparison rather than an ordinal
        /// one and calls getReplacement only on a hit, inserting its text literally. Example:
        /// "aXbX" with search "X" and replacement "-" gives "a-bX". An empty search string is found
        /// at index 0, so the replacement is prefixed to the subject.
        /// </summary>
        private string GetSingleReplaceValue(string s, object search, Func<string, string> getReplacement)
        {
            var searchString = ToString(search);
            var searchStringIndex = s.IndexOf(searchString, StringComparison.InvariantCulture);
            if (searchStringIndex == -1)
            {
                return s;
            }
            else
            {
                var replaceWith = getReplacement(searchString);
                return s.Substring(0, searchStringIndex) + replaceWith + s.Substring(searchStringIndex + searchString.Length);
            }
        }

        /// <summary>
        /// Follows substring rules: negative starts and ends count as 0, the two indexes are
        /// swapped when the end comes first, and the length is clamped to the text. Example:
        /// "hello".substring(4, 1) swaps to start 1, end 4 and returns "ell"; "abc".substring(1,
        /// 10) gives length 9, clipped to 2, returning "bc". An undefined start becomes 0 through
        /// ToInt32.
        /// </summary>
        public object VisitSubstring(int sourceIndex, object evaluatedSubject, object arg0Evaluated, object arg1Evaluated)
        {
            var s = ToString(evaluatedSubject);
            var startIndex = arg0Evaluated == null ? 0 : ToInt32(arg0Evaluated);
            if (startIndex < 0)
            {
                startIndex = 0;
            }

            int length;
            // Only undefined means "to the end"; an explicit null end counts as 0, so
            // "abc".substring(2, null) swaps to 0 and 2 and returns "ab".
            if (arg1Evaluated is QueryJsLiteralUndefined)
            {
                // The full length used as a count is trimmed below to the characters that follow
                // startIndex.
                length = s.Length;
            }
            else
            {
                var endIndex = arg1Evaluated == null ? 0 : ToInt32(arg1Evaluated);
                if (endIndex < 0)
                {
                    endIndex = 0;
                }

                if (endIndex < startIndex)
                {
                    var temp = startIndex;
                    startIndex = endIndex;
                    endIndex = temp;
                }

                length = endIndex - startIndex;
            }

            // A start at or past the end returns empty text before Substring could throw.
            if (startIndex >= s.Length)
            {
                return "";
            }

            if (length + startIndex > s.Length)
            {
                length = s.Length - startIndex;
            }

            return s.Substring(startIndex, length);
        }

        /// <summary>
        /// Returns the id unchanged even when invalid, after recording a warning;
        /// InternalGetAttributeValue then turns an invalid id into undefined, so an unknown name
        /// reads as undefined instead of failing.
        /// </summary>
        private DynamicAttributeId GetAttributeId(DynamicObjectTypeId objectTypeId, object attribute)
        {
            var attributeName = ToString(attribute);
            var attributeId = this.getAttributeIdFunc(objectTypeId, attributeName);
            if (attributeId == DynamicAttributeId.InvalidId)
            {
                this.warnings[$"The {objectTypeId.DebugName} attribute named '{attributeName}' does not exist."] = true;
            }

            return attributeId;
        }

        /// <summary>
        /// With no subject, returns every object of the type as a new array. With a subject, only
        /// component objects may scope a collection and only the gdt type can be collected; the
        /// result is the full collection filtered to the ids the component lists, keeping the
        /// collection's own order.
        /// </summary>
        public object VisitGetDynamicObjects(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId)
        {
            if (objectTypeId == DynamicObjectTypeId.InvalidId)
            {
                throw new QueryJsException(sourceIndex, $"Cannot get object collection - invalid object type specified!");
            }

            var allObjects = this.getObjectCollectionFunc(objectTypeId);
            if (subject == null)
            {
                // This is the top-level invocation
                return allObjects.Cast<object>().ToArray();
            }

            var subjectDynamicObject = subject as IDynamicObject;
            if (subjectDynamicObject == null)
            {
                throw new QueryJsException(sourceIndex, $"Invalid object.");
            }

            if (subjectDynamicObject.ObjectType.Id != StandardDynamicObjectTypes.ComponentType.Id)
            {
                throw new QueryJsException(sourceIndex, $"The only object type that supports collections of objects at this time is component.");
            }
            else if (objectTypeId != StandardDynamicObjectTypes.GdtType.Id)
            {
                throw new QueryJsException(sourceIndex, $"The only collection supported at this time is gdt.");
            }

            var scopedIds = subjectDynamicObject.GetObjectCollectionIds(objectTypeId);
            return allObjects.Where(o => scopedIds.Contains(o.UniqueId)).Cast<object>().ToArray();
        }

        /// <summary>
        /// Returns the host's attribute-name array as it comes, after rejecting an invalid type id.
        /// </summary>
        public object VisitGetAttributeNames(int sourceIndex, DynamicObjectTypeId objectTypeId)
        {
            if (objectTypeId == DynamicObjectTypeId.InvalidId)
            {
                throw new QueryJsException(sourceIndex, $"Expected a valid object type id for get attribute names!");
            }

            return this.getAttributeNamesFunc(objectTypeId);
        }

        /// <summary>
        /// Top-level attribute read with no explicit object: InternalGetAttributeValue resolves the
        /// object through VisitGetDynamicObject.
        /// </summary>
        public object VisitGetAttributeValue(int sourceIndex, DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId, bool isTopLevel)
        {
            return this.InternalGetAttributeValue(sourceIndex, objectTypeId, attributeId, null, isTopLevel);
        }

        /// <summary>
        /// Three sources: at top level the host delegate supplies the object; the workspace type
        /// takes the first object of its collection, or null if it is empty; any other type is
        /// derived from ObjectContext by QueryJsHelpers, with a non-dynamic ObjectContext passed as
        /// null.
        /// </summary>
        public object VisitGetDynamicObject(int sourceIndex, DynamicObjectTypeId objectTypeId, bool isTop)
        {
            if (isTop)
            {
                return this.getTopLevelObjectFunc(objectTypeId);
            }

            IDynamicObject objectContext;
            if (objectTypeId == StandardDynamicObjectTypes.WorkspaceType.Id)
            {
                // If the type is "workspace", then it probably means that 'activeWorkspace' was used.
                objectContext = this.getObjectCollectionFunc(objectTypeId).FirstOrDefault();
            }
            else
            {
                objectContext = QueryJsHelpers.GetQueryJsSourceObject(this.ObjectContext as IDynamicObject, objectTypeId);
            }

            return objectContext;
        }

        /// <summary>
        /// An invalid attribute id short-circuits to undefined before any object is looked up, so
        /// an unknown name never reaches the host. With an explicit object, QueryJsHelpers maps it
        /// to the requested type; otherwise the object comes from VisitGetDynamicObject. Host
        /// exceptions become QueryJsException carrying only the message and the source index,
        /// deleted values read as undefined, and numeric results are widened to double.
        /// </summary>
        private object InternalGetAttributeValue(int sourceIndex, DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId, IDynamicObject objectContext, bool isTopLevel)
        {
            if (attributeId == DynamicAttributeId.InvalidId)
            {
                return new QueryJsLiteralUndefined(sourceIndex);
            }

            var dynamicObjectContext = objectContext != null ? QueryJsHelpers.GetQueryJsSourceObject(objectContext, objectTypeId) : (IDynamicObject)this.VisitGetDynamicObject(sourceIndex, objectTypeId, isTopLevel);
            object value;
            try
            {
                value = this.getAttributeValueFunc(dynamicObjectContext, attributeId);
            }
            catch (Exception ee)
            {
                throw new QueryJsException(sourceIndex, "Error while getting attribute value:  " + ee.Message);
            }

            if (value is DeletedAttributeValue)
            {
                return new QueryJsLiteralUndefined(sourceIndex);
            }
            else
            {
                return ConvertToJavascriptTypeIfNeeded(value);
            }
        }

        /// <summary>
        /// The raw ObjectContext with numeric CLR values widened to double and a char turned into
        /// one-character text; other values are returned as they are.
        /// </summary>
        public object VisitGenericItemObjectContext(int sourceIndex)
        {
            return ConvertToJavascriptTypeIfNeeded(this.ObjectContext);
        }

        /// <summary>
        /// Strict text guard for toUpperCase and toLowerCase: unlike ToString it never coerces, so
        /// a number or array subject throws instead of becoming text.
        /// </summary>
        private string GetObjectContextText(int sourceIndex, object subject)
        {
            if (subject is QueryJsLiteralUndefined)
            {
                throw new QueryJsException(sourceIndex, $"Undefined value not allowed.");
            }
            else if (subject == null)
            {
                throw new QueryJsException(sourceIndex, $"Null value not allowed.");
            }

            var result = subject as string;
            if (!(subject is string))
            {
                throw new QueryJsException(sourceIndex, $"Only string values are allowed.");
            }

            return result;
        }

        public object VisitToUpperCase(int sourceIndex, object subject)
        {
            // Invariant culture keeps the case mapping the same whatever the machine's culture.
            return this.GetObjectContextText(sourceIndex, subject).ToUpperInvariant();
        }

        public object VisitToLowerCase(int sourceIndex, object subject)
        {
            return this.GetObjectContextText(sourceIndex, subject).ToLowerInvariant();
        }

        /// <summary>
        /// Accepts only a Bitmap subject; null and any other value throw with distinct messages.
        /// </summary>
        public object VisitGrayScale(int sourceIndex, object subject)
        {
            if (subject == null)
            {
                throw new QueryJsException(sourceIndex, "null value provided to grayScale");
            }
            var img = subject as Bitmap;
            if (!(subject is Bitmap))
            {
                throw new QueryJsException(sourceIndex, "grayScale requires a bitmap image");
            }
            return ImageHelpers.MakeGrayscale(img);
        }

        /// <summary>
        /// Width and height go through ToInt32, which rounds half to even and maps NaN to 0, before
        /// the lower bound is checked. Example: width 2.5 becomes 2, 0.4 becomes 0 and is rejected,
        /// and non-numeric text such as "abc" becomes NaN, then 0, and is rejected.
        /// </summary>
        public object VisitResize(int sourceIndex, object subject, object width, object height)
        {
            if (subject == null)
            {
                throw new QueryJsException(sourceIndex, "null value provided to resize");
            }
            var img = subject as Bitmap;
            if (!(subject is Bitmap))
            {
                throw new QueryJsException(sourceIndex, "resize requires a bitmap image");
            }

            var widthNumber = this.ToInt32(width);
            if (widthNumber < 1)
            {
                throw new QueryJsException(sourceIndex, "width cannot be less than 1");
            }

            var heightNumber = this.ToInt32(height);
            if (heightNumber < 1)
            {
                throw new QueryJsException(sourceIndex, "height cannot be less than 1");
            }

            return ImageHelpers.Resize(img, widthNumber, heightNumber);
        }

        /// <summary>
        /// Only a real string subject is accepted, and a regex search is refused. A null position
        /// throws while undefined means 0. The search value is turned into text, so a null search
        /// looks for "null". The match is ordinal, so it is case-sensitive.
        /// </summary>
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
            if (!(subject is string))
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

            var value = this.ToString(subject);
            var search = this.ToString(searchString);
            var pos = position is QueryJsLiteralUndefined ? 0 : this.ToInt32(position);
            // Checked before IndexOf, so an empty search is true whatever the position.
            if (search == "")
            {
                return true;
            }

            return value.IndexOf(search, pos, StringComparison.Ordinal) > -1;
        }

        /// <summary>
        /// Checks run in order: null, undefined, not an annotation, then whether rendering is
        /// available. Any exception from the renderer is swallowed and reported as null, so a
        /// failed render looks the same as a null image.
        /// </summary>
        public object VisitGetAnnotationImage(int sourceIndex, object subject)
        {
            if (subject == null)
            {
                throw new QueryJsException(sourceIndex, "getAnnotationImage was called on a null entity.");
            }
            else if (subject is QueryJsLiteralUndefined)
            {
                throw new QueryJsException(sourceIndex, "getAnnotationImage was called on an undefined entity.");
            }

            var cadAnnotation = subject as ICadGdtAnnotation;
            if (cadAnnotation == null)
            {
                throw new QueryJsException(sourceIndex, "getAnnotationImage was called on an entity that is not an annotation.");
            }

            if (this.generateAnnotationImageFunc == null)
            {
                throw new QueryJsException(sourceIndex, $"getAnnotationImage is not supported in this environment.");
            }

            try
            {
                return this.generateAnnotationImageFunc(cadAnnotation);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Flattens the tree depth-first, pre-order, into a three-column table: every descendant of
        /// the root becomes one row of depth, name and value, and the root itself gets no row.
        /// Example: root, child A, grandchild B gives rows (1, A) then (2, B).
        /// </summary>
        public object VisitTreeToTable(int sourceIndex, object subject)
        {
            if (subject == null)
            {
                throw new QueryJsException(sourceIndex, $"Tree cannot be null.");
            }
            else if (subject is QueryJsLiteralUndefined)
            {
                throw new QueryJsException(sourceIndex, $"Tree cannot be undefined.");
            }

            var tree = subject as SimpleTree;
            if (!(subject is SimpleTree))
            {
                throw new QueryJsException(sourceIndex, $"treeToTable only operates on tree objects.");
            }

            var table = new DataTable("Tree");
            table.Columns.Add(new DataColumn("Level", typeof(int)));
            table.Columns.Add(new DataColumn("Name", typeof(string)));
            table.Columns.Add(new DataColumn("Value", typeof(string)));

            var root = tree.Root;
            this.AddTableRowsForChildTreeNodes(root, table, 1);

            return table;
        }

        /// <summary>
        /// Recursion depth equals tree depth; a parent's row is always added before the rows of its
        /// children.
        /// </summary>
        private void AddTableRowsForChildTreeNodes(SimpleTreeNode node, DataTable table, int level)
        {
            foreach (var childNode in node.Nodes)
            {
                table.Rows.Add(level, childNode.Name, childNode.Value);
                this.AddTableRowsForChildTreeNodes(childNode, table, level + 1);
            }
        }

        /// <summary>
        /// The null literal evaluates to null.
        /// </summary>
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

        /// <summary>
        /// An empty statement yields null, which Interpret then handles like any other null result.
        /// </summary>
        public object VisitEmptyStatement(int sourceIndex)
        {
            return null;
        }

        /// <summary>
        /// Undefined is recognised everywhere by a type test, never by reference, so returning the
        /// node's own instance behaves like a freshly created one.
        /// </summary>
        public object VisitUndefined(int sourceIndex, QueryJsLiteralUndefined queryJsLiteralUndefined)
        {
            return queryJsLiteralUndefined;
        }

        /// <summary>
        /// The items arrive already evaluated, and this same array instance is returned.
        /// </summary>
        public object VisitArray(int sourceIndex, object[] arrayItems)
        {
            return arrayItems;
        }

        /// <summary>
        /// The runtime regex is built before this visit; the syntax node is not used here.
        /// </summary>
        public object VisitRegExp(int sourceIndex, QueryJsRuntimeRegEx runtimeRegex, QueryJsRegExp regExpNode)
        {
            return runtimeRegex;
        }

        /// <summary>
        /// A null argument returns null without matching; any other value, undefined included, is
        /// first turned into text, so undefined is searched as "undefined". All matches are
        /// gathered inside the timeout but only the first is used, and each call starts at the
        /// beginning of the input whatever the global flag. A group that did not take part gives
        /// empty text.
        /// </summary>
        public object VisitExec(int sourceIndex, object subject, object arg)
        {
            var regExp = (QueryJsRuntimeRegEx)subject;
            if (arg == null)
            {
                return null;
            }

            var input = ToString(arg);
            Match[] matches = null;
            ExecuteRegExpWithTimeout(sourceIndex, () => matches = regExp.Regex.Matches(input).Cast<Match>().ToArray());

            if (matches == null || matches.Length == 0)
            {
                return null;
            }

            // Javascript's regular expression 'exec()' returns null if no match is found, but if a match is
            // found, it returns an array where the first element is the text of the entire match and the
            // subsequent elements after the first element are the captured group text values
            return matches[0].Groups.Cast<Group>().Select(g => g.ToString() as object).ToArray();
        }

        /// <summary>
        /// Runs the function as a thread-pool task and waits up to 30 seconds (30000 ms). On
        /// timeout it throws, while the task itself is not cancelled and keeps running. Results
        /// come back through the variable captured by the caller's lambda rather than the task's
        /// return value, which is why callers assign inside it; an exception inside the task
        /// surfaces from Wait as an AggregateException.
        /// </summary>
        private static void ExecuteRegExpWithTimeout<T>(int sourceIndex, Func<T> function)
        {
            // The regular expression is run asynchronously so that a pathological expression cannot block
            // the interpreter for longer than the timeout.
            var timeout = 30000;

            var task = Task.Factory.StartNew<T>(function);
            if (!task.Wait(timeout))
            {
                throw new QueryJsException(sourceIndex,
                    "The regular expression exceeded the execution timeout. It may be due to \"catastrophic backtracking\". Try re-writing the regular expression to remove repeating or alternating tokens within a group that is also repeated, etc..");
            }
        }

        /// <summary>
        /// If either operand's primitive is text, both are concatenated as text; otherwise they are
        /// added as numbers. Examples: 1 + "2" gives "12", true + 1 gives 2, null + 1 gives 1, and
        /// undefined + 1 gives NaN. A host object's primitive is the text "[object Object]", so it
        /// always concatenates.
        /// </summary>
        public object VisitPlus(int sourceIndex, object lhs, object rhs)
        {
            var primitiveLhs = ToPrimitive(lhs);
            var primitiveRhs = ToPrimitive(rhs);

            if (primitiveLhs is string || primitiveRhs is string)
            {
                // ToString is applied to the original operands, not their primitives, so arrays
                // join their elements: [1,2] + 3 gives "1,23".
                return VisitConcat(sourceIndex, ToString(lhs), ToString(rhs));
            }
            else
            {
                return ToNumber(lhs) + ToNumber(rhs);
            }
        }

        public object VisitSubtract(int sourceIndex, object lhs, object rhs)
        {
            return ToNumber(lhs) - ToNumber(rhs);
        }

        public object VisitMultiply(int sourceIndex, object lhs, object rhs)
        {
            return ToNumber(lhs) * ToNumber(rhs);
        }

        /// <summary>
        /// Division follows IEEE doubles, so 1/0 gives Infinity and 0/0 gives NaN instead of
        /// throwing.
        /// </summary>
        public object VisitDivide(int sourceIndex, object lhs, object rhs)
        {
            return ToNumber(lhs) / ToNumber(rhs);
        }

        /// <summary>
        /// Shares ToString: arrays join with commas, numbers use round-trip format, and host
        /// objects become "[object Object]".
        /// </summary>
        public object VisitToString(int sourceIndex, object subject)
        {
            return ToString(subject);
        }

        /// <summary>
        /// Formats with the .NET fixed-point "F" specifier in invariant culture, allowing 0 to 20
        /// digits. Example: 3.14159 with 2 digits gives "3.14"; undefined digits become 0 through
        /// ToInt32, giving "3".
        /// </summary>
        public object VisitToFixed(int sourceIndex, object subject, object fractionDigits)
        {
            var number = ToNumber(subject);
            var digits = this.ToInt32(fractionDigits);
            if (digits < 0)
            {
                throw new QueryJsException(sourceIndex, $"toFixed does not allow a negative number of digits");
            }
            else if (digits > 20)
            {
                throw new QueryJsException(sourceIndex, $"toFixed does not allow more than 20 digits");
            }

            return number.ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A parenthesised group simply yields its already-evaluated inner value.
        /// </summary>
        public object VisitGroup(int sourceIndex, object group)
        {
            return group;
        }

        /// <summary>
        /// The subject may be a dynamic object, used directly, or a bare type id, in which case the
        /// object is ObjectContext; either way the type must be view or process step. Dimensions go
        /// through ToInt32 and must be positive, and each background channel is clamped to 0 to 255
        /// before the host renders the image.
        /// </summary>
        public object VisitGetImage(int sourceIndex, object subject, object width, object height, object backgroundRed, object backgroundGreen, object backgroundBlue)
        {
            if (this.generateImageFunc == null)
            {
                throw new QueryJsException(sourceIndex, $"getImage is not supported in this environment at {sourceIndex}");
            }

            IDynamicObject provider = null;
            var subjectDynamicObject = subject as IDynamicObject;

            DynamicObjectTypeId subjectType;
            if (subjectDynamicObject != null)
            {
                provider = (IDynamicObject)subjectDynamicObject;
                subjectType = subjectDynamicObject.ObjectType.Id;
            }
            else if (subject is DynamicObjectTypeId)
            {
                provider = this.ObjectContext as IDynamicObject;
                subjectType = (DynamicObjectTypeId)subject;
            }
            else
            {
                subjectType = DynamicObjectTypeId.InvalidId;
            }

            // An unrecognised subject, null included, carries the invalid id and fails here, so it
            // reports the unsupported-type message rather than the null message.
            if (subjectType != StandardDynamicObjectTypes.ViewType.Id &&
                subjectType != StandardDynamicObjectTypes.ProcessStepType.Id)
            {
                throw new QueryJsException(sourceIndex, $"getImage not supported on any object type other than 'view' or 'processStep' at {sourceIndex}");
            }

            // Reached with a null provider only when a type id was given and ObjectContext is not
            // a dynamic object.
            if (provider == null)
            {
                throw new QueryJsException(sourceIndex, "getImage cannot be used on a null value.");
            }

            var widthNumber = this.ToInt32(width);
            var heightNumber = this.ToInt32(height);
            if (widthNumber <= 0 || heightNumber <= 0)
            {
                throw new QueryJsException(sourceIndex, $"Image dimensions must be greater than zero at {sourceIndex}");
            }

            var red = this.GetSafeColorChannelValue(backgroundRed);
            var green = this.GetSafeColorChannelValue(backgroundGreen);
            var blue = this.GetSafeColorChannelValue(backgroundBlue);
            return this.generateImageFunc(provider, widthNumber, heightNumber, red, green, blue);
        }

        #endregion

        #region // public properties

        /// <summary>
        /// False by default, so Interpret enforces the initially empty allowed set until
        /// AllowAnyReturnType is called.
        /// </summary>
        private bool allowAnyReturnType;
        /// <summary>
        /// Marker that ToPrimitive returns for any value that cannot convert to a double; IsObject
        /// tests for it and excludes real strings, so text with this exact content is not mistaken
        /// for an object.
        /// </summary>
        private const string ObjectPrimitiveString = "[object Object]";
        /// <summary>
        /// Set by Interpret when a result is undefined and tracking is on; nothing here resets it.
        /// </summary>
        private bool hadUndefinedValueOutput;

        /// <summary>
        /// The current record: read by the generic item context, by getImage given a type id, and
        /// by every object lookup that is derived rather than top level.
        /// </summary>
        public object ObjectContext { get; set; }

        /// <summary>
        /// The record, table-row and page counters are exposed to scripts as built-in variables,
        /// widened to double when read.
        /// </summary>
        public int RecordNumber { get; set; }

        public int RecordCount { get; set; }

        public object[] Records { get; set; }

        /// <summary>
        /// One-based; a property read on a DataTable uses row TableRowNumber - 1.
        /// </summary>
        public int TableRowNumber { get; set; }

        /// <summary>
        /// Raised during evaluation to the largest row count of any DataTable read, so
        /// NextTableRecord knows how many rows the longest table has.
        /// </summary>
        public int TableRowCount { get; set; }

        public int PageNumber { get; set; }

        public int PageCount { get; set; }

        /// <summary>
        /// Exposed to scripts as SETTINGS; being a dictionary, property reads on it look up keys,
        /// and missing keys read as undefined.
        /// </summary>
        public Dictionary<string, object> Settings { get; set; }

        /// <summary>
        /// Last row read through a DataTable property access; cleared by ResetTableData and
        /// NextTableRecord.
        /// </summary>
        public DataRow TableRow { get; set; }

        /// <summary>
        /// Joins the distinct warning messages with CRLF, and returns null rather than empty text
        /// when there are none, so callers can tell "no warnings" apart.
        /// </summary>
        public string Warning
        {
            get
            {
                string warning = null;
                foreach (var key in this.warnings.Keys)
                {
                    if (warning == null)
                    {
                        warning = "";
                    }
                    else if (warning.Length > 0)
                    {
                        warning += "\r\n";
                    }

                    warning += key;
                }
                return warning;
            }
        }

        public bool HadUndefinedValueOutput
        {
            get { return this.hadUndefinedValueOutput; }
        }

        /// <summary>
        /// When false, undefined results are still returned but no longer recorded by Interpret.
        /// </summary>
        public bool TrackUndefinedOutput { get; set; }

        #endregion

        #region // interface implementations - evaluation

        /// <summary>
        /// Names match case-sensitively. Integer counters are widened to double so arithmetic and
        /// strict equality against number literals behave; without it an int would be tagged
        /// Unknown and 1 === RECORD_NUMBER would be false. RECORDS and SETTINGS are returned as
        /// they are.
        /// </summary>
        public object VisitBuiltInVariable(int sourceIndex, string variableName)
        {
            switch (variableName)
            {
                case "RECORD_NUMBER":
                    return ConvertToJavascriptTypeIfNeeded(this.RecordNumber);

                case "RECORD_COUNT":
                    return ConvertToJavascriptTypeIfNeeded(this.RecordCount);

                case "RECORDS":
                    return this.Records;

                case "TABLE_ROW_NUMBER":
                    return ConvertToJavascriptTypeIfNeeded(this.TableRowNumber);

                case "TABLE_ROW_COUNT":
                    return ConvertToJavascriptTypeIfNeeded(this.TableRowCount);

                case "PAGE_NUMBER":
                    return ConvertToJavascriptTypeIfNeeded(this.PageNumber);

                case "PAGE_COUNT":
                    return ConvertToJavascriptTypeIfNeeded(this.PageCount);

                case "SETTINGS":
                    return this.Settings;

                default:
                    throw new QueryJsException(sourceIndex, string.Format("Built-in variable '{0}' does not exist at {1}.", variableName, sourceIndex));
            }
        }

        /// <summary>
        /// GetVariable throws when no frame exists, so a variable reference outside any callback
        /// fails unless the caller has pushed a frame; an unbound name yields undefined.
        /// </summary>
        public object VisitVariable(int sourceIndex, string name)
        {
            return this.GetVariable(name);
        }

        /// <summary>
        /// Loose equality by recursive coercion: each rule rewrites one side toward a number or
        /// primitive and recurses until both share a kind. Example: "1" == true turns true into 1,
        /// then the string "1" into 1, and object.Equals(1.0, 1.0) gives true.
        /// </summary>
        public object VisitEquals(int sourceIndex, object lhs, object rhs)
        {
            // undefined and null are loosely equal to each other
            if (lhs is QueryJsLiteralUndefined)
            {
                if (rhs is QueryJsLiteralUndefined || rhs == null)
                {
                    return true;
                }
            }
            if (lhs == null)
            {
                if (rhs is QueryJsLiteralUndefined)
                {
                    return true;
                }
            }
            // NaN compares unequal to everything, itself included, and text that fails to parse
            // becomes NaN, so "abc" == 1 is false.
            if (lhs is double && double.IsNaN((double)lhs))
            {
                return false;
            }
            if (rhs is double && double.IsNaN((double)rhs))
            {
                return false;
            }

            // if one is a string or number and the other is not, we want to convert them
            // to the string or number as appropriate
            if (lhs is string && rhs is double)
            {
                return this.VisitEquals(sourceIndex, this.ToNumber(lhs), rhs);
            }
            if (lhs is double && rhs is string)
            {
                return this.VisitEquals(sourceIndex, lhs, this.ToNumber(rhs));
            }
            // Booleans always become numbers first, so true == "1" also ends as 1 == 1.
            if (lhs is bool)
            {
                return this.VisitEquals(sourceIndex, this.ToNumber(lhs), rhs);
            }
            if (rhs is bool)
            {
                return this.VisitEquals(sourceIndex, lhs, this.ToNumber(rhs));
            }
            // A host object compared with text or a number is reduced to its primitive, which for
            // an array is "[object Object]" rather than its joined text, so [1] == "1" is false.
            if (lhs is string || lhs is double)
            {
                if (this.IsObject(rhs))
                {
                    return this.VisitEquals(sourceIndex, lhs, this.ToPrimitive(rhs));
                }
            }
            if (rhs is string || rhs is double)
            {
                if (this.IsObject(lhs))
                {
                    return this.VisitEquals(sourceIndex, this.ToPrimitive(lhs), rhs);
                }
            }

            // reference equality (e.g. they are both objects)
            if (lhs == rhs)
            {
                return true;
            }

            // this appears to be a redundant check, but it does provide a slight optimization here
            if (this.IsObject(lhs) && this.IsObject(rhs))
            {
                return false;
            }

            // Compares the remaining cases by value, such as two doubles or two strings with the
            // same content.
            return object.Equals(lhs, rhs);
        }

        /// <summary>
        /// Rejects operands of different kinds, then reuses loose equality, which does no coercion
        /// between values of one kind. Example: 1 === "1" compares Number with String and is false;
        /// true === 1 compares Unknown with Number and is false.
        /// </summary>
        public object VisitStrictEquals(int sourceIndex, object lhs, object rhs)
        {
            if (GetType(lhs) != GetType(rhs))
            {
                return false;
            }

            return this.VisitEquals(sourceIndex, lhs, rhs);
        }

        public object VisitNotEquals(int sourceIndex, object lhs, object rhs)
        {
            // Negates loose equality, so 1 != "1" is false here.
            return !(bool)this.VisitEquals(sourceIndex, lhs, rhs);
        }

        public object VisitStrictNotEquals(int sourceIndex, object lhs, object rhs)
        {
            return !(bool)this.VisitStrictEquals(sourceIndex, lhs, rhs);
        }

        /// <summary>
        /// Only the chosen branch's deferred expression is evaluated; the condition's truth comes
        /// from ToBoolean.
        /// </summary>
        public object VisitConditionalOperator(int sourceIndex, object condition, Func<object> getAssignmentTrue, Func<object> getAssignmentFalse, QueryJsConditionalOperator originalNode)
        {
            return !this.ToBoolean(condition) ? getAssignmentFalse() : getAssignmentTrue();
        }

        public object VisitLogicalNotOperator(int sourceIndex, object expression)
        {
            return !this.ToBoolean(expression);
        }

        /// <summary>
        /// Short-circuits and returns an operand itself, not a bool: 0 &amp;&amp; x gives 0 without
        /// evaluating x.
        /// </summary>
        public object VisitLogicalAnd(int sourceIndex, object lhs, Func<object> getRhsFunc)
        {
            return !this.ToBoolean(lhs) ? lhs : getRhsFunc();
        }

        /// <summary>
        /// Returns the first truthy operand: "" || "d" gives "d", and a truthy left side stops the
        /// right side being evaluated.
        /// </summary>
        public object VisitLogicalOr(int sourceIndex, object lhs, Func<object> getRhsFunc)
        {
            return this.ToBoolean(lhs) ? lhs : getRhsFunc();
        }

        /// <summary>
        /// When either side becomes NaN, all four relational operators return undefined rather than
        /// a bool; ToBoolean then treats that result as false in a condition.
        /// </summary>
        public object VisitLessThan(int sourceIndex, object lhs, object rhs)
        {
            bool isUndefined;
            var compareValue = this.RelationalCompare(lhs, rhs, out isUndefined);

            return isUndefined ? new QueryJsLiteralUndefined(sourceIndex) : (object)(compareValue < 0);
        }

        public object VisitGreaterThan(int sourceIndex, object lhs, object rhs)
        {
            bool isUndefined;
            var compareValue = this.RelationalCompare(lhs, rhs, out isUndefined);

            return isUndefined ? new QueryJsLiteralUndefined(sourceIndex) : (object)(compareValue > 0);
        }

        public object VisitGreaterThanOrEqual(int sourceIndex, object lhs, object rhs)
        {
            bool isUndefined;
            var compareValue = this.RelationalCompare(lhs, rhs, out isUndefined);

            return isUndefined ? new QueryJsLiteralUndefined(sourceIndex) : (object)(compareValue >= 0);
        }

        public object VisitLessThanOrEqual(int sourceIndex, object lhs, object rhs)
        {
            bool isUndefined;
            var compareValue = this.RelationalCompare(lhs, rhs, out isUndefined);

            return isUndefined ? new QueryJsLiteralUndefined(sourceIndex) : (object)(compareValue <= 0);
        }

        /// <summary>
        /// Dispatches on the subject's runtime type, each branch with its own property names:
        /// arrays, dictionaries, dynamic objects, colours, dates, PDF template settings, rows and
        /// tables. Null and undefined subjects throw. Any other subject type, and a Color with an
        /// unknown property name, reach the final throw.
        /// </summary>
        public object VisitGetPropertyValue(int sourceIndex, object subject, object propertyName)
        {
            if (subject is QueryJsLiteralUndefined)
            {
                throw new QueryJsException(sourceIndex, $"Attempted to get property of undefined object at {sourceIndex}");
            }
            else if (subject == null)
            {
                throw new QueryJsException(sourceIndex, $"Attempted to get property of null object at {sourceIndex}");
            }

            // Gets a single array element.  First, we'll try parsing the property name as a double.
            var subjectArray = subject as object[];
            // The name is turned into text once for the name-based branches; the array and
            // dictionary branches use the original value as a number or key.
            var propertyNameString = this.ToString(propertyName);

            if (subjectArray != null)
            {
                // This is a sneaky way in javascript to get the count
                if (propertyNameString == "length")
                {
                    return ConvertToJavascriptTypeIfNeeded(subjectArray.Length);
                }

                // Indexes go through ToNumber, so "1" and 1 both select the second element; 1.5,
                // -1, NaN and indexes past the end give undefined rather than throwing.
                var index = this.ToNumber(propertyName);
                if (double.IsNaN(index) ||
                    index < 0 ||
                    index >= subjectArray.Length ||
                    index % 1 != 0) // index is not a whole number
                {
                    return new QueryJsLiteralUndefined(sourceIndex);
                }
                else
                {
                    return ConvertToJavascriptTypeIfNeeded(subjectArray[(int)index]);
                }
            }
            else if (subject is IDictionary)
            {
                var subjectDictionary = (IDictionary)subject;
                // The lookup uses the raw property value, not its text, so for a string-keyed
                // dictionary such as Settings a numeric name finds nothing and reads as undefined.
                if (!subjectDictionary.Contains(propertyName))
                {
                    return new QueryJsLiteralUndefined(sourceIndex);
                }
                else
                {
                    return ConvertToJavascriptTypeIfNeeded(subjectDictionary[propertyName]);
                }
            }
            else if (subject is IDynamicObject)
            {
                var dynamicObject = subject as IDynamicObject;

                // Treat certain dynamic properties specially
                if (propertyNameString == "selmevexCoreId")
                {
                    // If 'selmevexCoreId' is passed to a dynamicObject, return the database module id (typically an int32)
                    var identifyingObject = dynamicObject.UniqueId.IdentifyingObject;
                    if (identifyingObject is int)
                    {
                        // Convert to a string because int will make it return undefined in JS...
                        return ((int)identifyingObject).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Only integer identifying objects are exposed; any other kind throws.
                        throw new QueryJsException(sourceIndex, $"The {propertyNameString} property is not available on {dynamicObject.ObjectType.DisplayName} objects.");
                    }
                }
                else
                {
                    // Any other name is an attribute of the object's own type; an unknown name
                    // adds a warning and reads as undefined.
                    var objectTypeId = dynamicObject.ObjectType.Id;
                    var attributeId = this.GetAttributeId(objectTypeId, propertyName);
                    return this.InternalGetAttributeValue(sourceIndex, objectTypeId, attributeId, dynamicObject, isTopLevel: false);
                }
            }
            else if (subject is Color)
            {
                var subjectColor = (Color)subject;
                int r = subjectColor.R;
                int g = subjectColor.G;
                int b = subjectColor.B;
                // Channels print as uppercase two-digit hex: (255, 128, 0) gives "#FF8000", "rgb"
                // gives "255, 128, 0", and "array" adds alpha as a fourth element. The array holds
                // ints, which are widened when read by index or iterated.
                if (propertyNameString == "hex")
                {
                    return $"#{r:X2}{g:X2}{b:X2}";
                }
                else if (propertyNameString == "rgb")
                {
                    return $"{r}, {g}, {b}";
                }
                else if (propertyNameString == "array")
                {
                    return new object[] { r, g, b, subjectColor.A };
                }
            }
            else if (subject is DateTime)
            {
                var subjectDateTime = (DateTime)subject;
                // Parts come from DateTime, so month runs 1 to 12, and each is widened to double.
                switch (propertyNameString)
                {
                    case "year":
                        return ConvertToJavascriptTypeIfNeeded(subjectDateTime.Year);
                    case "month":
                        return ConvertToJavascriptTypeIfNeeded(subjectDateTime.Month);
                    case "day":
                        return ConvertToJavascriptTypeIfNeeded(subjectDateTime.Day);
                    case "hour":
                        return ConvertToJavascriptTypeIfNeeded(subjectDateTime.Hour);
                    case "minute":
                        return ConvertToJavascriptTypeIfNeeded(subjectDateTime.Minute);
                    case "second":
                        return ConvertToJavascriptTypeIfNeeded(subjectDateTime.Second);
                    default:
                        throw new QueryJsException(sourceIndex, $"'{propertyNameString}' is not a supported DateTime property.");
                }
            }
            else if (subject is IPdfTemplateSettings)
            {
                var subjectPdfModule = subject as IPdfTemplateSettings;
                switch (propertyNameString)
                {
                    // File-name lists come back as new arrays; a null list leaves the switch and
                    // the method returns null.
                    case "TemplateFile":
                        return subjectPdfModule.TemplateFile;
                    case "JavaScriptFile":
                        return subjectPdfModule.JavaScriptFile;
                    case "AttachedFiles":
                        if (subjectPdfModule.AttachedFileNames != null)
                        {
                            return subjectPdfModule.AttachedFileNames.Cast<object>().ToArray();
                        }
                        break;
                    case "EmbeddedFiles":
                        if (subjectPdfModule.EmbeddedFileNames != null)
                        {
                            return subjectPdfModule.EmbeddedFileNames.Cast<object>().ToArray();
                        }
                        break;
                    default:
                        throw new QueryJsException(sourceIndex, $"'{propertyNameString}' is not a supported PDF Template Settings property.");
                }

                return null;
            }
            else if (subject is DataRow)
            {
                // A row's cell read: DBNull becomes null, and a missing column adds a warning and
                // reads as undefined.
                var row = (DataRow)subject;
                return ConvertToJavascriptTypeIfNeeded(this.GetCellValueFromRow(sourceIndex, propertyNameString, row));
            }
            else if (subject is DataTable)
            {
                // Reads the cell from the row at the current one-based TableRowNumber and raises
                // TableRowCount to this table's size so NextTableRecord keeps advancing until the
                // longest table is exhausted. Example: TableRowNumber 3 on a two-row table gives
                // undefined, while on a five-row table it reads row index 2.
                var table = (DataTable)subject;
                this.TableRowCount = Math.Max(this.TableRowCount, table.Rows.Count);
                if (this.TableRowNumber - 1 >= table.Rows.Count)
                {
                    return new QueryJsLiteralUndefined(sourceIndex);
                }
                
                var row = table.Rows[this.TableRowNumber - 1];
                // Records which row supplied the value so the caller can inspect it after
                // evaluation.
                this.TableRow = row;
                return ConvertToJavascriptTypeIfNeeded(this.GetCellValueFromRow(sourceIndex, propertyNameString, row));
            }
            
            throw new QueryJsException(sourceIndex, $"Expected DataTable at {sourceIndex}. Instead, the type was {subject.GetType().Name}");
        }

        /// <summary>
        /// DataColumnCollection.Contains and the row's name indexer both ignore case, so "name"
        /// finds a column called "Name".
        /// </summary>
        private object GetCellValueFromRow(int sourceIndex, string columnName, DataRow row)
        {
            if (!row.Table.Columns.Contains(columnName))
            {
                this.warnings[$"The table column named '{columnName}' does not exist."] = true;
                return new QueryJsLiteralUndefined(sourceIndex);
            }
            
            var value = row[columnName];
            if (value is DBNull)
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Any subject that is not a dynamic object, null included, throws with the target type's
        /// display name; otherwise QueryJsHelpers maps the object to the requested type.
        /// </summary>
        public object VisitFollowObjectReference(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId)
        {
            var subjectDynamicObject = subject as IDynamicObject;
            if (subjectDynamicObject == null)
            {
                throw new QueryJsException(sourceIndex, $"Object reference is null, cannot follow object reference to {StandardDynamicObjectTypes.TypeById(objectTypeId).DisplayName} at {sourceIndex}");
            }
            
            return QueryJsHelpers.GetQueryJsSourceObject(subjectDynamicObject, objectTypeId);
        }

        /// <summary>
        /// The message is turned into text, so throw 5 reports "5"; the exception leaves Interpret
        /// uncaught.
        /// </summary>
        public object VisitThrow(int sourceIndex, object message)
        {
            throw new QueryJsException(sourceIndex, this.ToString(message));
        }

        /// <summary>
        /// Binds item, index and the whole array to the first, second and third parameter names in
        /// a new frame; the array is bound once before the loop, as the original unconverted array.
        /// Items and the index are widened to double. The result is a new array of callback values
        /// in element order, and any further names are not bound here.
        /// </summary>
        public object VisitMap(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            if (!(subject is object[]))
            {
                throw new QueryJsException(sourceIndex, "The context provided to the map function must be an array.");
            }

            if (parameterNames.Length == 0)
            {
                throw new QueryJsException(sourceIndex, "No parameters were supplied to the map function!");
            }

            var subjectArray = (object[])subject;
            var result = new List<object>();

            this.AddStackFrame();
            try
            {
                if (parameterNames.Length > 2)
                {
                    this.SetVariable(parameterNames[2], subjectArray);
                }

                for (var i = 0; i < subjectArray.Length; i++)
                {
                    this.SetVariable(parameterNames[0], this.ConvertToJavascriptTypeIfNeeded(subjectArray[i]));
                    if (parameterNames.Length > 1)
                    {
                        this.SetVariable(parameterNames[1], this.ConvertToJavascriptTypeIfNeeded(i));
                    }

                    result.Add(userFunction());
                }
            }
            finally
            {
                this.PopStackFrame();
            }

            return result.ToArray();
        }

        /// <summary>
        /// Parameter names are accumulator, current value, index and array, and the array is bound
        /// only when exactly four are given. Each callback result is written back into the
        /// accumulator variable, which the next call reads. Example: [1,2,3] with no initial value
        /// starts the accumulator at 1 and iterates indexes 1 and 2, so a+b gives 3 then 6.
        /// </summary>
        public object VisitReduce(int sourceIndex, string[] parameterNames, object subject, object initialValue, Func<object> userFunction)
        {
            if (!(subject is object[]))
            {
                throw new QueryJsException(sourceIndex, "The context provided to the reduce function must be an array.");
            }

            var subjectArray = (object[])subject;

            this.AddStackFrame();
            try
            {
                if (parameterNames.Length == 4)
                {
                    this.SetVariable(parameterNames[3], subjectArray);
                }

                if (subjectArray.Length != 0)
                {
                    // Javascript's reduce uses the initialValue as the first accumulator value; if it isn't
                    // specified, the first element is used and iteration starts at index 1.
                    var i = initialValue is QueryJsLiteralUndefined ? 1 : 0;

                    this.SetVariable(parameterNames[0], this.ConvertToJavascriptTypeIfNeeded(i == 1 ? subjectArray[0] : initialValue));
                    for (; i < subjectArray.Length; i++)
                    {
                        this.SetVariable(parameterNames[1], this.ConvertToJavascriptTypeIfNeeded(subjectArray[i]));
                        if (parameterNames.Length > 2)
                        {
                            this.SetVariable(parameterNames[2], this.ConvertToJavascriptTypeIfNeeded(i));
                        }

                        this.SetVariable(parameterNames[0], userFunction());
                    }
                }
                else
                {
                    if (initialValue is QueryJsLiteralUndefined)
                    {
                        throw new QueryJsException(sourceIndex, $"Error:  Array is empty and initialValue was not provided.");
                    }
                    else
                    {
                        // An empty array with an initial value returns that value without ever
                        // calling the callback.
                        return initialValue;
                    }
                }

                // Read back from the top frame, which holds the last callback result.
                return this.GetVariable(parameterNames[0]);
            }
            finally
            {
                this.PopStackFrame();
            }
        }

        /// <summary>
        /// Binding matches map, but the result keeps the original element, not the widened value
        /// the callback saw, so an int element stays an int. Truthiness of the callback result
        /// comes from ToBoolean.
        /// </summary>
        public object VisitFilter(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            if (!(subject is object[]))
            {
                throw new QueryJsException(sourceIndex, "The context provided to the filter function must be an array.");
            }

            if (parameterNames.Length == 0)
            {
                throw new QueryJsException(sourceIndex, "No parameters were supplied to the filter function!");
            }

            var subjectArray = (object[])subject;
            var result = new List<object>();

            this.AddStackFrame();
            try
            {
                if (parameterNames.Length > 2)
                {
                    this.SetVariable(parameterNames[2], subjectArray);
                }

                for (var i = 0; i < subjectArray.Length; i++)
                {
                    this.SetVariable(parameterNames[0], this.ConvertToJavascriptTypeIfNeeded(subjectArray[i]));
                    if (parameterNames.Length > 1)
                    {
                        this.SetVariable(parameterNames[1], this.ConvertToJavascriptTypeIfNeeded(i));
                    }

                    if (this.ToBoolean(userFunction()))
                    {
                        result.Add(subjectArray[i]);
                    }
                }
            }
            finally
            {
                this.PopStackFrame();
            }

            return result.ToArray();
        }

        public object VisitReverse(int sourceIndex, object subject)
        {
            if (!(subject is object[]))
            {
                throw new QueryJsException(sourceIndex, "The context provided to the reverse function must be an array.");
            }

            // Returns a new reversed array; the subject array is left in its original order.
            return ((object[])subject).Reverse().ToArray();
        }

        /// <summary>
        /// A comparator is required: exactly two parameter names must be given, and there is no
        /// default ordering by text. Array.Sort calls the comparator an unspecified number of times
        /// and in an unspecified order, so side effects inside it occur in that order.
        /// </summary>
        public object VisitSort(int sourceIndex, string[] parameterNames, object subject, Func<object> compareFunction)
        {
            if (!(subject is object[]))
            {
                throw new QueryJsException(sourceIndex, "The context provided to the sort function must be an array.");
            }

            if (parameterNames.Length != 2)
            {
                throw new QueryJsException(sourceIndex, "Two parameters must be specified by the compareFunction.");
            }

            var subjectArray = (object[])subject;
            var arrayCopy = new object[subjectArray.Length];

            // The array is copied so that the original is left untouched.  Undefined values always sort to
            // the end of the array and are never passed to the compare function.
            subjectArray.CopyTo(arrayCopy, 0);

            this.AddStackFrame();
            try
            {
                // Undefined values sort last and never reach the compare function. Only the sign
                // of the callback result counts, so 0.4 is greater and NaN is equal. Array.Sort is
                // not stable, so equal elements may change order.
                Array.Sort(arrayCopy, delegate(object x, object y) {
                    if (x is QueryJsLiteralUndefined && y is QueryJsLiteralUndefined)
                    {
                        return 0;
                    }
                    else if (x is QueryJsLiteralUndefined)
                    {
                        return 1;
                    }
                    else if (y is QueryJsLiteralUndefined)
                    {
                        return -1;
                    }
                    else
                    {
                        this.SetVariable(parameterNames[0], this.ConvertToJavascriptTypeIfNeeded(x));
                        this.SetVariable(parameterNames[1], this.ConvertToJavascriptTypeIfNeeded(y));

                        double compareResult = this.ToNumber(compareFunction());
                        // Example: a callback returning a - b for 3 and 10 gives -7, sign -1, so 3
                        // sorts before 10.
                        return double.IsNaN(compareResult) ? 0 : Math.Sign(compareResult);
                    }
                });
            }
            finally
            {
                this.PopStackFrame();
            }

            return arrayCopy;
        }

        /// <summary>
        /// Returns the table's DataRow objects as a new array; each row's cells are then read
        /// through the row branch of property access.
        /// </summary>
        public object VisitGetRows(int sourceIndex, object subject)
        {
            var subjectDataTable = subject as DataTable;
            if (!(subject is DataTable))
            {
                throw new QueryJsException(sourceIndex, "The context provided to the getRows function must be a table.");
            }

            return subjectDataTable.Rows.Cast<object>().ToArray();
        }

        /// <summary>
        /// Returns, as a double, the index of the first element for which the callback is truthy,
        /// and calls the callback on no later element. Binding matches map: item, index, then the
        /// whole array.
        /// </summary>
        public object VisitFindIndex(int sourceIndex, string[] parameterNames, object subject, Func<object> userFunction)
        {
            var subjectArray = subject as object[];
            if (subjectArray == null)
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
                    this.SetVariable(parameterNames[2], subjectArray);
                }

                for (var i = 0; i < subjectArray.Length; i++)
                {
                    this.SetVariable(parameterNames[0], this.ConvertToJavascriptTypeIfNeeded(subjectArray[i]));
                    if (parameterNames.Length > 1)
                    {
                        this.SetVariable(parameterNames[1], this.ConvertToJavascriptTypeIfNeeded(i));
                    }

                    if (this.ToBoolean(userFunction()))
                    {
                        // Returning from inside the try still runs the finally, so the frame is
                        // popped on this early exit too.
                        return this.ConvertToJavascriptTypeIfNeeded(i);
                    }
                }
            }
            finally
            {
                this.PopStackFrame();
            }

            // Javascript's indexOf will return -1 if the item was not found.
            return -1d;
        }

        /// <summary>
        /// Both operands are reduced to primitives; a text comparison happens only when both are
        /// strings, otherwise both become numbers. Example: "10" &lt; "9" compares as text and is
        /// true, while "10" &lt; 9 compares 10 with 9 and is false.
        /// </summary>
        private int RelationalCompare(object lhs, object rhs, out bool isUndefined)
        {
            isUndefined = false;

            // The spec says that <, <=, >, >= are implemented in a very similar fashion
            var lhsPrimitive = this.ToPrimitive(lhs);
            var rhsPrimitive = this.ToPrimitive(rhs);

            if (!(lhsPrimitive is string) || !(rhsPrimitive is string))
            {
                var lhs2 = this.ToNumber(lhsPrimitive);
                var rhs2 = this.ToNumber(rhsPrimitive);
                if (double.IsNaN(lhs2) || double.IsNaN(rhs2))
                {
                    // Any int returned would look like a real ordering, so NaN is reported through
                    // isUndefined and the callers return undefined.
                    isUndefined = true;
                    return 0;
                }
                else if (lhs2 < rhs2)
                {
                    return -1;
                }
                else if (lhs2 > rhs2)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                // The string comparison is case-insensitive.
                return string.Compare((string)lhsPrimitive, (string)rhsPrimitive, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The clamp uses the numeric value; in-range values go through ToInt32, which rounds half
        /// to even, so 127.5 becomes 128 and 0.5 becomes 0. NaN fails both comparisons and ends as
        /// 0 through ToInt32.
        /// </summary>
        private int GetSafeColorChannelValue(object originalValue)
        {
            var value = ToNumber(originalValue);
            if (value < 0)
            {
                return 0;
            }
            else if (value > 255)
            {
                return 255;
            }
            else
            {
                return ToInt32(originalValue);
            }
        }

        public bool ToBoolean(object originalValue)
        {
            // The spec says that 0, NaN, null, undefined, and "" (zero-length string) all evaluate to false.  Everything else is true.
            if (originalValue is QueryJsLiteralUndefined)
            {
                return false;
            }
            else if (originalValue == null)
            {
                return false;
            }
            else if (originalValue is bool)
            {
                return (bool)originalValue;
            }
            else if (originalValue is double)
            {
                var number = (double)originalValue;
                return number != 0 && !double.IsNaN(number);
            }

            // Any value that is not undefined, null, bool, double or string is true, including an
            // empty array and every host object.
            var stringValue = originalValue as string;
            return stringValue == null || stringValue != "";
        }

        /// <summary>
        /// Values that are none of the listed kinds go through ToPrimitive: a boxed int gives its
        /// double, while an array or host object gives the marker text, which does not parse and
        /// yields NaN. Examples: " 12 " gives 12, "1e3" gives 1000, and "0x10" gives NaN.
        /// </summary>
        private double ToNumber(object originalValue)
        {
            if (originalValue is QueryJsLiteralUndefined)
            {
                return double.NaN;
            }
            else if (originalValue == null)
            {
                return 0;
            }
            else if (originalValue is bool)
            {
                return !(bool)originalValue ? 0 : 1;
            }
            else if (originalValue is double)
            {
                return (double)originalValue;
            }
            else
            {
                var originalValueString = originalValue as string;
                if (originalValueString != null)
                {
                    // Supports whitespace padding per:
                    // https://msdn.microsoft.com/en-us/library/6wh97ck1
                    double output;
                    // Only whitespace, a sign, a decimal point and an exponent are accepted.
                    // Thousands separators and "Infinity" give NaN. An empty or
                    // all-whitespace string also fails to parse and gives NaN, unlike JavaScript,
                    // where it gives 0.
                    var success = double.TryParse(originalValueString, 
                        NumberStyles.AllowLeadingWhite |
                        NumberStyles.AllowTrailingWhite |
                        NumberStyles.AllowLeadingSign |
                        NumberStyles.AllowDecimalPoint |
                        NumberStyles.AllowExponent,
                        CultureInfo.InvariantCulture, 
                        out output);
                    if (success)
                    {
                        return output;
                    }
                    else
                    {
                        return double.NaN;
                    }
                }
                else
                {
                    return this.ToNumber(this.ToPrimitive(originalValue));
                }
            }
        }

        /// <summary>
        /// Converts through ToNumber and then Convert.ToInt32, which rounds half to even (2.5 gives
        /// 2, 3.5 gives 4). Convert.ToInt32 raises OverflowException for NaN and for values outside
        /// the int range, and that becomes 0, as do both infinities.
        /// </summary>
        private int ToInt32(object originalValue)
        {
            var number = this.ToNumber(originalValue);
            if (number == double.NaN)
            {
                return 0;
            }
            else if (double.IsPositiveInfinity(number) || double.IsNegativeInfinity(number))
            {
                return 0;
            }
            else
            {
                try
                {
                    return Convert.ToInt32(number);
                }
                catch (OverflowException)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Arrays join their elements recursively with commas, doubles use invariant round-trip
        /// format, DateTime uses the invariant culture's format, and any other value goes through
        /// ToPrimitive, giving either a number's text or "[object Object]". Example: [1, "a", null]
        /// gives "1,a,null".
        /// </summary>
        private string ToString(object originalValue)
        {
            if (originalValue is QueryJsLiteralUndefined)
            {
                return "undefined";
            }
            else if (originalValue == null)
            {
                return "null";
            }
            else if (originalValue is bool)
            {
                return (bool)originalValue ? "true" : "false";
            }

            var stringValue = originalValue as string;
            if (stringValue != null)
            {
                return stringValue;
            }

            var subjectArray = originalValue as object[];
            if (subjectArray != null)
            {
                return string.Join(",", subjectArray.Select(this.ToString));
            }
            else if (originalValue is double)
            {
                var number = (double)originalValue;
                if (double.IsNaN(number))
                {
                    return "NaN";
                }
                else if (double.IsInfinity(number))
                {
                    return "Infinity";
                }
                else
                {
                    // "R" keeps enough digits to read back the same double, so 0.1 + 0.2 gives
                    // "0.30000000000000004" and 3.0 gives "3".
                    return number.ToString("R", CultureInfo.InvariantCulture);
                }
            }
            else if (originalValue is DateTime)
            {
                return ((DateTime)originalValue).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                return this.ToString(this.ToPrimitive(originalValue));
            }
        }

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
            else
            {
                // This isn't even correct for Javascript, but there isn't a concept of a primitive value in this
                // interpreter currently, so everything that isn't numeric gets converted to [object Object]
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
                return ObjectPrimitiveString;
            }
        }

        /// <summary>
        /// Conversion is shallow: bool, string, double, DateTime, arrays and host objects pass
        /// through unchanged, and array elements are widened later, when read by index or iterated
        /// by map, filter, reduce, sort or findIndex.
        /// </summary>
        private object ConvertToJavascriptTypeIfNeeded(object value)
        {
            // we only support numbers and strings in query JS, so numeric values are converted to double
            // and characters to string
            if (value == null)
            {
                return null;
            }
            else if (value is int)
            {
                return Convert.ToDouble((int)value);
            }
            else if (value is float)
            {
                return Convert.ToDouble((float)value);
            }
            else if (value is long)
            {
                return Convert.ToDouble((long)value);
            }
            else if (value is byte)
            {
                return Convert.ToDouble((byte)value);
            }
            else if (value is decimal)
            {
                return Convert.ToDouble((decimal)value);
            }
            else if (value is sbyte)
            {
                return Convert.ToDouble((sbyte)value);
            }
            else if (value is short)
            {
                return Convert.ToDouble((short)value);
            }
            else if (value is uint)
            {
                return Convert.ToDouble((uint)value);
            }
            else if (value is ulong)
            {
                return Convert.ToDouble((ulong)value);
            }
            else if (value is ushort)
            {
                return Convert.ToDouble((ushort)value);
            }
            else if (value is char)
            {
                return value.ToString();
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// True for any non-string whose primitive is the marker; numbers, bools, null, undefined
        /// and host values that convert to a double are not objects.
        /// </summary>
        private bool IsObject(object o)
        {
            return !(o is string) && object.Equals(this.ToPrimitive(o), ObjectPrimitiveString);
        }

        /// <summary>
        /// Only strict equality uses these tags; two Unknown operands, for example two bools, go on
        /// to loose equality for the value comparison.
        /// </summary>
        private JsType GetType(object o)
        {
            if (o == null)
            {
                return JsType.Null;
            }
            else if (o is QueryJsLiteralUndefined)
            {
                return JsType.Undefined;
            }
            else if (o is string)
            {
                return JsType.String;
            }
            else if (this.IsObject(o))
            {
                return JsType.Object;
            }
            else if (o is double)
            {
                return JsType.Number;
            }
            else
            {
                return JsType.Unknown;
            }
        }

        #endregion

        #region // public methods

        /// <summary>
        /// Puts the one-based cursor on the first row before a pass; TableRowCount then rebuilds
        /// itself from DataTable reads during evaluation.
        /// </summary>
        public void ResetTableData()
        {
            this.TableRowNumber = 1;
            this.TableRowCount = 0;
            this.TableRow = null;
        }

        /// <summary>
        /// Advances while rows remain and clears TableRow either way. Example: with TableRowCount 3
        /// starting from row 1, it returns true twice, moving to rows 2 and 3, and then false.
        /// </summary>
        public bool NextTableRecord()
        {
            this.TableRow = null;
            if (this.TableRowNumber < this.TableRowCount)
            {
                ++this.TableRowNumber;
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion

        #region // manage stack methods

        /// <summary>
        /// Public so a caller can open an outer frame before Interpret; each push needs a matching
        /// PopStackFrame, as the callback visitors do in finally blocks.
        /// </summary>
        public void AddStackFrame()
        {
            this.stack.Push(new Dictionary<string, object>());
        }

        public void PopStackFrame()
        {
            // Popping an empty Stack throws InvalidOperationException.
            this.stack.Pop();
        }

        /// <summary>
        /// Writes only to the top frame, so assigning a name held by an outer frame creates a
        /// shadowing entry instead of updating it. Errors carry source index 0 because no node
        /// position is known here.
        /// </summary>
        public void SetVariable(string variableName, object value)
        {
            if (this.stack.Count == 0)
            {
                throw new QueryJsException(0, "Cannot set variable because there is no stack frame!");
            }

            this.stack.Peek()[variableName] = value;
        }

        /// <summary>
        /// Searches the frames from newest to oldest; a name bound to null returns null, which
        /// differs from the undefined returned for a name that is not bound at all.
        /// </summary>
        public object GetVariable(string variableName)
        {
            if (this.stack.Count == 0)
            {
                throw new QueryJsException(0, $"Cannot get variable named '{variableName}' because there is nothing on the stack!");
            }

            foreach (var frame in this.stack)
            {
                if (frame.ContainsKey(variableName))
                {
                    return frame[variableName];
                }
            }

            return new QueryJsLiteralUndefined(0);
        }

        #endregion
    }
}
