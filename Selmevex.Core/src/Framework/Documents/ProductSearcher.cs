/*
 * Filters the objects of a CAD product and its document against a query made of groups of tokens,
 * where an object matches when every token in at least one group passes. Search first turns each
 * token into a match delegate through EvaluatedQueryExpression, then applies the tokens to each
 * object through SatisfiesQuery. A token can test the object itself, its parent, ancestors,
 * descendants, children or siblings, each mapped to the sub-object of the token's type. Tokens
 * whose text sits inside triple braces are scripts; their delegate is rebuilt from the script's
 * string result for each object tested. The useOriginalAttributeValues flag, fixed at
 * construction, decides whether every delegate reads current or original attribute values, and one
 * column-lookup cache is shared by all tokens of a single search.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Logging.Documents;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Holds only the document, its product and two flags; each Search call builds its own
    /// evaluated query, so column caches and script interpreters are not reused between calls.
    /// </summary>
    public class ProductSearcher
    {
        //Used for int.TryParse, double.TryParse, etc
        private const NumberStyles LenientNumberStyles = NumberStyles.AllowLeadingWhite |
                                                         NumberStyles.AllowTrailingWhite |
                                                         NumberStyles.AllowLeadingSign |
                                                         NumberStyles.AllowTrailingSign |
                                                         NumberStyles.AllowDecimalPoint |
                                                         NumberStyles.AllowThousands |
                                                         NumberStyles.AllowExponent |
                                                         NumberStyles.AllowCurrencySymbol;

        //Used for float.TryParse, double.TryParse, etc
        private const NumberStyles LenientNumberStylesFloatingPoint = NumberStyles.AllowLeadingWhite |
                                                                      NumberStyles.AllowTrailingWhite |
                                                                      NumberStyles.AllowLeadingSign |
                                                                      NumberStyles.AllowTrailingSign |
                                                                      NumberStyles.AllowDecimalPoint |
                                                                      NumberStyles.AllowThousands |
                                                                      NumberStyles.AllowExponent |
                                                                      NumberStyles.AllowCurrencySymbol;
        /// <summary>
        /// Predicate for one object, built per token (and per attribute for wildcard tokens); the
        /// token's Not flag is applied afterwards in Passes, except for the Any/All switch in the
        /// wildcard case.
        /// </summary>
        private delegate bool MatchDelegate(IDynamicObject dynamicObject);
        private readonly ICadProduct product;
        private readonly ICadDocument document;
        /// <summary>
        /// When true, every matcher, the InColumn table lookup and the script attribute callback
        /// read original attribute values instead of current ones.
        /// </summary>
        private readonly bool useOriginalAttributeValues;
        /// <summary>
        /// When true and a root occurrence exists, user-defined views are wrapped as view
        /// occurrences and added to the default search collection.
        /// </summary>
        private readonly bool includeUserCreatedViews;
        /// <summary>
        /// Maps a token's Lbaid to an attribute id for a given object type; IsBadQueryToken and
        /// GetMatchingFunction both use it, so validation and matching resolve the same attribute.
        /// </summary>
        private readonly LateBindingAttributeIdResolver lbaidResolver = new LateBindingAttributeIdResolver();
        /// <summary>
        /// Raised from ExecuteRegExpWithTimeout through the match delegates and caught in
        /// SatisfiesQuery, which logs it and sets the abort flag for the rest of the search.
        /// </summary>
        [Obfuscation(Exclude = true)]
        private class RegexTimeoutException : Exception
        {
        }

        public ProductSearcher(ICadDocument document, bool useOriginalAttributeValues = false, bool includeUserCreatedViews = false)
        {
            // A null document leaves product null; Search then finds nothing unless the caller
            // passes its own collection.
            product = document?.GetProduct();
            this.document = document;
            this.useOriginalAttributeValues = useOriginalAttributeValues;
            this.includeUserCreatedViews = includeUserCreatedViews;
        }

        /// <summary>
        /// A query is bad when it has no tokens, or when any single token in any group fails
        /// IsBadQueryToken, even if the other groups are valid.
        /// </summary>
        public bool IsBadQuery(QueryExpression query)
        {
            if (query.IsEmpty)
            {
                return true;
            }

            // Flattens all groups into one token sequence; the group kept in the anonymous pair is
            // not used afterwards.
            var badTokens = query.Tokens
                .SelectMany(l => l, (l, t) => new { l, t })
                .Where(a => IsBadQueryToken(a.t));

            return badTokens.Select(a => a.t).Any();
        }

        /// <summary>
        /// Checks run in order: type id, wildcard/all attribute, unknown attribute, IsNull, then
        /// the column rules that only InColumn needs.
        /// </summary>
        private bool IsBadQueryToken(QueryToken token)
        {
            var objectTypeId = token.ObjectTypeId;
            if (objectTypeId == DynamicObjectTypeId.InvalidId)
                return true;

            var type = StandardDynamicObjectTypes.TypeById(objectTypeId);

            // Wildcard and All stand for every attribute of the type, so no concrete attribute is
            // needed.
            var attrId = lbaidResolver.GetAttributeId(type, token.Lbaid);
            if (attrId == DynamicAttributeId.WildcardId || attrId == DynamicAttributeId.AllId)
                return false;

            // An unknown attribute is rejected only when the token also lacks an attribute name; a
            // named but unknown attribute passes here and later matches nothing, or everything for
            // IsNull.
            if (type.GetAttribute(attrId) == null && string.IsNullOrEmpty(token.Lbaid.AttributeName))
                return true;

            // IsNull needs no search text or column, so the token is valid once the attribute
            // check has passed.
            if (token.Operator == QueryOperator.IsNull)
                return false;

            // InColumn needs a column specification that points at a concrete attribute and names
            // a non-empty column.
            if (token.Operator == QueryOperator.InColumn)
            {
                if (token.ColumnSpecification == null)
                    return true;

                var columnAttrId = token.ColumnSpecification.AttributeId;
                return (columnAttrId == DynamicAttributeId.InvalidId ||
                        columnAttrId == DynamicAttributeId.AllId ||
                        columnAttrId == DynamicAttributeId.EmptyId ||
                        columnAttrId == DynamicAttributeId.WildcardId ||
                        string.IsNullOrEmpty(token.ColumnSpecification.ColumnName));
            }

            // Other operators are accepted whatever their search text; text that does not parse as
            // a number falls back to string comparison when matching.
            return false;
        }

        /// <summary>
        /// Parses the search text into a boxed value of the attribute's own type, using the current
        /// culture and the lenient number styles. Returns null for empty or unparsable text and for
        /// any type not listed, such as string or bool, and callers read null as "compare as text".
        /// Example: "1,234" for an int attribute under a culture with comma grouping gives boxed
        /// 1234.
        /// </summary>
        private static object GetSearchNumber(string searchText, Type dataType, out bool badData)
        {
            badData = false;
            // Empty text is marked bad at once; null text is not caught here, but TryParse then
            // fails and the result is null as well.
            if (searchText == "")
            {
                badData = true;
                return null;
            }

            // Stays null, with badData false, for every data type not handled below.
            object searchNumber = null;

            if (dataType == typeof(decimal))
            {
                decimal decimalSearchNumber;
                badData = !decimal.TryParse(searchText, LenientNumberStyles,
                    CultureInfo.CurrentCulture, out decimalSearchNumber);
                searchNumber = decimalSearchNumber;

            }
            else if (dataType == typeof(double))
            {
                double doubleSearchNumber;
                badData = !double.TryParse(searchText, LenientNumberStyles,
                    CultureInfo.CurrentCulture, out doubleSearchNumber);
                searchNumber = doubleSearchNumber;

            }
            else if (dataType == typeof(float))
            {
                float floatSearchNumber;
                badData = !float.TryParse(searchText, LenientNumberStyles,
                    CultureInfo.CurrentCulture, out floatSearchNumber);
                searchNumber = floatSearchNumber;

            }
            else if (dataType == typeof(int))
            {
                int intSearchNumber;
                badData = !int.TryParse(searchText, LenientNumberStyles,
                    CultureInfo.CurrentCulture, out intSearchNumber);
                searchNumber = intSearchNumber;

            }
            else if (dataType == typeof(uint))
            {
                uint uintSearchNumber;
                badData = !uint.TryParse(searchText, LenientNumberStyles,
                    CultureInfo.CurrentCulture, out uintSearchNumber);
                searchNumber = uintSearchNumber;

            }
            else if (dataType == typeof(long))
            {
                long longSearchNumber;
                badData = !long.TryParse(searchText, LenientNumberStyles,
                    CultureInfo.CurrentCulture, out longSearchNumber);
                searchNumber = longSearchNumber;

            }
            else if (dataType == typeof(ulong))
            {
                ulong ulongSearchNumber;
                badData = !ulong.TryParse(searchText, LenientNumberStyles,
                    CultureInfo.CurrentCulture, out ulongSearchNumber);
                searchNumber = ulongSearchNumber;

            }
            else if (dataType == typeof(short))
            {
                short shortSearchNumber;
                badData = !short.TryParse(searchText, LenientNumberStyles,
                    CultureInfo.CurrentCulture, out shortSearchNumber);
                searchNumber = shortSearchNumber;

            }
            else if (dataType == typeof(ushort))
            {
                ushort ushortSearchNumber;
                badData = !ushort.TryParse(searchText, LenientNumberStyles,
                    CultureInfo.CurrentCulture, out ushortSearchNumber);
                searchNumber = ushortSearchNumber;

            }
            else if (dataType == typeof(DateTime))
            {
                DateTime dateTime;
                // Dates use AllowWhiteSpaces rather than the number styles.
                var badDateData = !DateTime.TryParse(searchText, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces,
                    out dateTime);
                // A failed date parse leaves the result null without setting badData, so callers
                // still see null.
                if (badDateData)
                {
                    badData = false;
                }
                else
                {
                    searchNumber = dateTime;
                }
            }

            // Drops the default value TryParse writes on failure, so a failed parse is never taken
            // as zero.
            if (badData)
            {
                searchNumber = null;
            }

            return searchNumber;
        }

        /// <summary>
        /// Returns a lazy sequence; the filter runs, and the abort flag is read, only when the
        /// caller enumerates the result.
        /// </summary>
        public IEnumerable<ICadEntity> Search(QueryExpression query,
            IEnumerable<IDynamicObjectWithHierarchy> collection = null)
        {
            EvaluatedQueryExpression evaluatedQuery;
            try
            {
                // Converting every token up front turns a missing attribute into one logged error
                // and an empty result, rather than a failure for each object.
                evaluatedQuery = new EvaluatedQueryExpression(query, this);
            }
            catch (DynamicAttributeNotFoundException e)
            {
                LoggingDocument.LogError($"Bad Query: '{query}' Missing Attribute: '{e.Message}'");
                return new ICadEntity[0];
            }

            // With no product a caller-supplied collection is still searched; scripts then find no
            // top-level objects and empty object collections.
            if (product == null && collection == null)
                return new ICadEntity[0];
            // Product is non-null whenever the default collection is needed, because the check
            // above already returned when both were null.
            collection = collection ?? GetObjectCollection(product.RootOccurrence);
            // Captured by the lambda and set through ref after a regex timeout; later objects are
            // then skipped, but matches already yielded stay in the result. The flag is never
            // reset, so enumerating the result again after an abort yields nothing.
            var abort = false;
            return collection.Where(obj => !abort && SatisfiesQuery(evaluatedQuery, obj, ref abort)).Cast<ICadEntity>();
        }

        /// <summary>
        /// Builds the default collection in this order: every occurrence except the root and body
        /// occurrences, then optional user views, then document pages and documents.
        /// </summary>
        private IEnumerable<IDynamicObjectWithHierarchy> GetObjectCollection(ICadAssemblyOccurrence rootOccurrence)
        {
            IEnumerable<IDynamicObjectWithHierarchy> result = product.AllOccurrencesExceptRoot.Where(o => !(o is ICadBodyOccurrence));
            if (includeUserCreatedViews && rootOccurrence != null)
                result = result.Concat(product.UserDefinedViews.Select(v => new CadDocViewOccurrence(null, v,
                    rootOccurrence)));
            result = result.Concat(document.DocumentPages).Concat(document.Documents);
            return result;
        }

        //ReSharper disable once PossibleMultipleEnumeration
        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
        private static bool SatisfiesQuery(EvaluatedQueryExpression evaluatedQuery, IDynamicObjectWithHierarchy obj,
            ref bool abort)
        {
            // Groups are combined with Any and tokens within a group with All, so evaluation stops
            // at the first passing group or the first failing token.
            try
            {
                return evaluatedQuery.Tokens.Any(tokens => tokens.All(token =>
                {
                    switch (token.Relationship)
                    {
                        case QueryRelationship.TheObject:
                            // The source object is the object itself or its sub-object of the
                            // token's type; null fails in Passes.
                            return Passes(obj, token.GetSourceObject(obj), token);
                        case QueryRelationship.TheObjectsParent:
                            // An object without a parent never passes a parent token, whatever the
                            // Not flag.
                            return obj.ParentDynamic != null && Passes(obj, token.GetSourceObject(obj.ParentDynamic), token);
                        case QueryRelationship.EveryAncestor:
                            {
                                var ancestors = GetAncestors(obj);
                                // Every-style relationships also require at least one related
                                // object, so a root object fails EveryAncestor rather than passing
                                // it for having no ancestors; the lazy ancestor chain is walked
                                // twice.
                                return ancestors.All(a => Passes(obj, token.GetSourceObject(a), token)) && ancestors.Any();
                            }
                        case QueryRelationship.AnyAncestors:
                            return GetAncestors(obj)
                                .Any(a => Passes(obj, token.GetSourceObject(a), token));
                        case QueryRelationship.EveryDescendant:
                            {
                                var descendants = obj.GetAllDescendants();
                                // Descendants are checked for existence first, so an object with
                                // none fails before any token is evaluated.
                                return descendants.Any() && descendants.All(a => Passes(obj, token.GetSourceObject(a), token));
                            }
                        case QueryRelationship.AnyDescendants:
                            return obj.GetAllDescendants()
                                .Any(a => Passes(obj, token.GetSourceObject(a), token));
                        case QueryRelationship.EveryChild:
                            {
                                var children = obj.GetChildren();
                                // Same rule for children: no children means the token fails.
                                return children.Any() && children.All(a => Passes(obj, token.GetSourceObject(a), token));
                            }
                        case QueryRelationship.AnyChild:
                            return obj.GetChildren()
                                .Any(a => Passes(obj, token.GetSourceObject(a), token));
                        case QueryRelationship.EverySibling:
                            {
                                var siblings = GetSiblings(obj);
                                // Siblings are enumerated twice, once for All and once for the
                                // existence check.
                                return siblings.All(a => Passes(obj, token.GetSourceObject(a), token)) && siblings.Any();
                            }
                        case QueryRelationship.AnySibling:
                            return GetSiblings(obj)
                                .Any(a => Passes(obj, token.GetSourceObject(a), token));
                        default:
                            // Reached only for a relationship value that has no case above.
                            throw new NotImplementedException("relationship not supported");
            }
                }));
            }
            catch (RegexTimeoutException)
            {
                // A timeout on one object stops the whole search, because this flag is checked
                // before every remaining object.
                LoggingDocument.LogError("A regular expression specified by a query exceeded the execution timeout. " +
                                         "It may be due to \"catastrophic backtracking\". Try re-writing the " +
                                         "regular expression to remove repeating or alternating tokens within a " +
                                         "group that is also repeated, etc..");
                abort = true;
                return false;
            }
        }

        /// <summary>
        /// Siblings are the parent's children other than obj itself (compared by reference); an
        /// object without a parent has none.
        /// </summary>
        private static IEnumerable<IDynamicObjectWithHierarchy> GetSiblings(IDynamicObjectWithHierarchy obj)
        {
            return obj.ParentDynamic?.GetChildren().Where(o => o != obj) ?? new IDynamicObjectWithHierarchy[0];
        }

        /// <summary>
        /// Yields the nearest parent first and walks up to the top; each enumeration walks the
        /// chain again.
        /// </summary>
        private static IEnumerable<IDynamicObjectWithHierarchy> GetAncestors(IDynamicObjectWithHierarchy obj)
        {
            var parent = obj.ParentDynamic;
            while (parent != null)
            {
                yield return parent;
                parent = parent.ParentDynamic;
            }
        }

        /// <summary>
        /// A missing source object fails the token outright, even when Not is set. Otherwise the
        /// match result is XORed with Not, so Not=true with match=false gives true.
        /// </summary>
        private static bool Passes(IDynamicObject obj, IDynamicObject sourceObject, EvaluatedQueryToken token)
        {
            if (sourceObject == null)
                return false;
            // Must come before reading MatchFunction, since interpreted tokens evaluate their
            // script against this context when the property is read.
            token.SetContext(obj);
            var result = token.MatchFunction(sourceObject);
            var not = token.Not;
            return !not && result || not && !result;
        }

        /// <summary>
        /// Resolves the token's attribute on its object type and builds the matcher; searchText is
        /// passed separately because interpreted tokens supply a fresh value for each object.
        /// </summary>
        private MatchDelegate GetMatchingFunction(Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>> columnHashes, QueryToken token, string searchText)
        {
            var type = StandardDynamicObjectTypes.TypeById(token.ObjectTypeId);
            var attrId = lbaidResolver.GetAttributeId(type, token.Lbaid);
            if (attrId == DynamicAttributeId.WildcardId ||
                attrId == DynamicAttributeId.AllId)
            {
                // One matcher per attribute of the type, all sharing the same operator and search
                // text.
                var matchDelegates = type.Attributes.Select(att => GetMatchingFunction(columnHashes, token, att.Id, searchText, att)).ToArray();
                // Without Not, Wildcard passes when any attribute matches. With Not, the
                // combination becomes All, and after Passes inverts it the token passes when at
                // least one attribute does not match.
                if (attrId == DynamicAttributeId.WildcardId)
                {
                    if (token.Not)
                        return dynamicObject => matchDelegates.All(t => t(dynamicObject));
                    return dynamicObject => matchDelegates.Any(t => t(dynamicObject));
                }

                // Without Not, All requires every attribute to match. With Not, it becomes Any,
                // which Passes inverts, so the token passes only when no attribute matches.
                if (token.Not)
                    return dynamicObject => matchDelegates.Any(t => t(dynamicObject));
                return dynamicObject => matchDelegates.All(t => t(dynamicObject));
            }

            var attType = type.GetAttribute(attrId);
            // An attribute missing from the type counts as null: IsNull matches every object and
            // every other operator matches none.
            if (attType == null)
            {
                if (token.Operator == QueryOperator.IsNull)
                    return dynamicObject => true;
                return dynamicObject => false;
            }

            return GetMatchingFunction(columnHashes, token, attrId, searchText, attType);
        }

        /// <summary>
        /// Chooses a matcher by operator; only Equals, GreaterThan and LessThan use the attribute's
        /// data type, for typed comparison.
        /// </summary>
        private MatchDelegate GetMatchingFunction(Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>> columnHashes, QueryToken token, DynamicAttributeId attributeId, string searchText, IDynamicAttributeType attributeType)
        {
            switch (token.Operator)
            {
                case QueryOperator.IsNull:
                    return MatchNull(attributeId);
                case QueryOperator.Contains:
                    return MatchContains(attributeId, searchText);
                case QueryOperator.BeginsWith:
                    return MatchStartsWith(attributeId, searchText);
                case QueryOperator.EndsWith:
                    return MatchEndsWith(attributeId, searchText);
                case QueryOperator.Equals:
                    return MatchEquals(attributeId, searchText, attributeType);
                case QueryOperator.GreaterThan:
                    return MatchGreaterThan(attributeId, searchText, attributeType);
                case QueryOperator.LessThan:
                    return MatchLessThan(attributeId, searchText, attributeType);
                case QueryOperator.RegularExpression:
                    return MatchRegularExpression(attributeId, searchText);
                case QueryOperator.InColumn:
                    return MatchInTableColumn(columnHashes, attributeId, token.ColumnSpecification);
                default:
                    // Thrown while the query is being built for an operator with no case above.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Tests the raw value, not its text, so only a truly null value matches.
        /// </summary>
        private MatchDelegate MatchNull(DynamicAttributeId dynamicAttributeId)
        {
            if (useOriginalAttributeValues)
            {
                return dynamicObject => (dynamicObject.GetOriginalAttributeValue(dynamicAttributeId) == null);
            }

            return dynamicObject => (dynamicObject.GetAttributeValue(dynamicAttributeId) == null);
        }

        /// <summary>
        /// Contains, BeginsWith and EndsWith compare case-insensitively in the current culture. A
        /// null search text, as a failed script yields, never matches.
        /// </summary>
        private MatchDelegate MatchContains(DynamicAttributeId dynamicAttributeId, string searchText)
        {
            return GetStringCompare(dynamicAttributeId, value => searchText != null && value.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) != -1);
        }

        private MatchDelegate MatchStartsWith(DynamicAttributeId dynamicAttributeId, string searchText)
        {
            return GetStringCompare(dynamicAttributeId, (value) => searchText != null && value.StartsWith((searchText), StringComparison.CurrentCultureIgnoreCase));
        }

        private MatchDelegate MatchEndsWith(DynamicAttributeId dynamicAttributeId, string searchText)
        {
            return GetStringCompare(dynamicAttributeId, (value) => searchText != null && value.EndsWith((searchText), StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// A null search text turns Equals into an IsNull test. Text that parses to the attribute's
        /// type is compared as a typed value; any other text is compared case-insensitively with
        /// the value's text. Example: an int attribute with "42" compares against boxed 42, while
        /// "abc" compares text.
        /// </summary>
        private MatchDelegate MatchEquals(DynamicAttributeId dynamicAttributeId, string searchText, IDynamicAttributeType attributeType)
        {
            if (searchText == null)
                return MatchNull(dynamicAttributeId);
            var dataType = attributeType.DataType;
            // The badData flag is discarded, because a null result already says the typed path
            // cannot be used.
            var searchNumber = GetSearchNumber(searchText, dataType, out bool _);
            if (searchNumber != null)
            {
                var matcher = MatchObjectEquals(dynamicAttributeId, dataType, searchNumber);
                if (matcher != null)
                    return matcher;
            }

            return GetStringCompare(dynamicAttributeId, (value) => value.Equals(searchText, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Returns null for any type not listed, which sends MatchEquals back to text comparison.
        /// The unboxing casts run only after ObjectCompare has checked that the value's runtime
        /// type equals dataType, and searchNumber was parsed to that same type.
        /// </summary>
        private MatchDelegate MatchObjectEquals(DynamicAttributeId dynamicAttributeId, Type dataType, object searchNumber)
        {
            if (dataType == typeof(decimal))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (decimal)value == (decimal)searchNumber);
            }

            if (dataType == typeof(double))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (double)value == (double)searchNumber);

            }

            if (dataType == typeof(float))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (float)value == (float)searchNumber);
            }

            if (dataType == typeof(int))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (int)value == (int)searchNumber);
            }

            if (dataType == typeof(uint))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (uint)value == (uint)searchNumber);
            }

            if (dataType == typeof(long))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (long)value == (long)searchNumber);
            }

            if (dataType == typeof(ulong))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (ulong)value == (ulong)searchNumber);
            }

            if (dataType == typeof(short))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (short)value == (short)searchNumber);
            }

            if (dataType == typeof(ushort))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (ushort)value == (ushort)searchNumber);
            }

            if (dataType == typeof(DateTime))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (DateTime)value == (DateTime)searchNumber);
            }

            return null;
        }

        /// <summary>
        /// Tries three matchers in turn: a typed comparison when the text parses to the attribute's
        /// own type; otherwise, if the text parses as a double, a numeric comparison of each
        /// value's text; failing that, plain culture string ordering. Example: a text attribute
        /// with search "10" gives value "9.5" false by number, "abc" decided by string order, and a
        /// null value false.
        /// </summary>
        private MatchDelegate MatchGreaterThan(DynamicAttributeId dynamicAttributeId, string searchText, IDynamicAttributeType attributeType)
        {
            var dataType = attributeType.DataType;
            object searchNumber;

            searchNumber = GetSearchNumber(searchText, dataType, out bool badData);
            if (searchNumber != null)
            {
                var matcher = MatchObjectGreaterThan(dynamicAttributeId, dataType, searchNumber);
                if (matcher != null)
                    return matcher;
            }

            // Second try as double, so text attributes that hold numbers still compare
            // numerically.
            searchNumber = GetSearchNumber(searchText, typeof(double), out badData);
            // Text that is not a number at all falls back to case-insensitive string ordering for
            // every value.
            if (searchNumber == null || badData)
                return GetStringCompare(dynamicAttributeId, (value) => string.Compare(value, searchText, StringComparison.CurrentCultureIgnoreCase) > 0);

            // Holds the parsed double despite its name.
            var intSearchNumber = (double)searchNumber;

            return GetStringCompare(dynamicAttributeId, (value) =>
            {
                double number;
                // Each value is parsed on its own: numeric values compare by number, non-numeric
                // ones by string order against the search text, and a null value never matches.
                return value != null ? (!double.TryParse(value, LenientNumberStyles, CultureInfo.CurrentCulture, out number)
                    ? string.Compare(value, searchText, StringComparison.CurrentCultureIgnoreCase) > 0 : number > intSearchNumber) : false;
            });
        }

        /// <summary>
        /// Same type list as MatchObjectEquals; a null result sends MatchGreaterThan on to its
        /// double and string tiers.
        /// </summary>
        private MatchDelegate MatchObjectGreaterThan(DynamicAttributeId dynamicAttributeId, Type dataType, object searchNumber)
        {
            if (dataType == typeof(decimal))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (decimal)value > (decimal)searchNumber);
            }

            if (dataType == typeof(double))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (double)value > (double)searchNumber);
            }

            if (dataType == typeof(float))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (float)value > (float)searchNumber);
            }

            if (dataType == typeof(int))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (int)value > (int)searchNumber);
            }

            if (dataType == typeof(uint))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (uint)value > (uint)searchNumber);
            }

            if (dataType == typeof(long))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (long)value > (long)searchNumber);
            }

            if (dataType == typeof(ulong))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (ulong)value > (ulong)searchNumber);
            }

            if (dataType == typeof(short))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (short)value > (short)searchNumber);
            }

            if (dataType == typeof(ushort))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (ushort)value > (ushort)searchNumber);
            }

            if (dataType == typeof(DateTime))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (DateTime)value > (DateTime)searchNumber);
            }

            return null; //its not a datetime or number, so we just do a string greater then comparison
        }

        /// <summary>
        /// Mirror of MatchGreaterThan with the comparisons reversed, including the double tier and
        /// the per-value string fallback.
        /// </summary>
        private MatchDelegate MatchLessThan(DynamicAttributeId dynamicAttributeId, string searchText, IDynamicAttributeType attributeType)
        {
            var dataType = attributeType.DataType;
            object searchNumber;

            searchNumber = GetSearchNumber(searchText, dataType, out bool badData);
            if (searchNumber != null)
            {
                var matcher = MatchObjectLessThan(dynamicAttributeId, dataType, searchNumber);
                if (matcher != null)
                    return matcher;
            }

            searchNumber = GetSearchNumber(searchText, typeof(double), out badData);
            if (searchNumber == null || badData)
                return GetStringCompare(dynamicAttributeId, (value) => string.Compare(value, searchText, StringComparison.CurrentCultureIgnoreCase) < 0);

            var intSearchNumber = (double)searchNumber;

            return GetStringCompare(dynamicAttributeId, (value) =>
            {
                double number;
                return value != null ? (!double.TryParse(value, LenientNumberStyles, CultureInfo.CurrentCulture, out number)
                        ? string.Compare(value, searchText, StringComparison.CurrentCultureIgnoreCase) < 0 : number < intSearchNumber) : false;
            });
        }

        /// <summary>
        /// Same type list as MatchObjectGreaterThan with less-than tests; the casts again rely on
        /// ObjectCompare's exact type check.
        /// </summary>
        private MatchDelegate MatchObjectLessThan(DynamicAttributeId dynamicAttributeId, Type dataType, object searchNumber)
        {
            if (dataType == typeof(decimal))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (decimal)value < (decimal)searchNumber);
            }

            if (dataType == typeof(double))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (double)value < (double)searchNumber);
            }

            if (dataType == typeof(float))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (float)value < (float)searchNumber);
            }

            if (dataType == typeof(int))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (int)value < (int)searchNumber);
            }

            if (dataType == typeof(uint))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (uint)value < (uint)searchNumber);
            }

            if (dataType == typeof(long))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (long)value < (long)searchNumber);
            }

            if (dataType == typeof(ulong))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (ulong)value < (ulong)searchNumber);
            }

            if (dataType == typeof(short))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (short)value < (short)searchNumber);
            }

            if (dataType == typeof(ushort))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (ushort)value < (ushort)searchNumber);
            }

            if (dataType == typeof(DateTime))
            {
                return GetObjectCompare(dynamicAttributeId, dataType, value => (DateTime)value < (DateTime)searchNumber);
            }
            return null; //its not a datetime or number, so we just do a string less than comparison
        }

        /// <summary>
        /// A pattern that fails to construct, including a null one from a failed script, yields a
        /// matcher that never matches. For interpreted tokens this method runs again for every
        /// object, so the regex is built anew each time.
        /// </summary>
        private MatchDelegate MatchRegularExpression(DynamicAttributeId dynamicAttributeId, string searchText)
        {
            Regex regex;
            try
            {
                regex = new Regex(searchText, RegexOptions.Compiled);
            }
            catch (Exception)
            {
                return dynamicObject => false;
            }

            if (useOriginalAttributeValues)
            {
                return dynamicObject =>
                    ExecuteRegExpWithTimeout(regex, dynamicObject.GetOriginalAttributeValueAsText(dynamicAttributeId));
            }

            return dynamicObject =>
                ExecuteRegExpWithTimeout(regex, dynamicObject.GetAttributeValueAsText(dynamicAttributeId));
        }

        /// <summary>
        /// Runs Regex.IsMatch on a task and gives up after 30 seconds
        /// </summary>
        /// <param name="regex">The regular expression to use</param>
        /// <param name="text">The text to check for a match</param>
        /// <returns>true if there is a match</returns>
        private static bool ExecuteRegExpWithTimeout(Regex regex, string text)
        {
            // A null value never matches and starts no task.
            if (text == null)
                return false;
            bool isMatch = false;
            // isMatch is written inside the task and read only after Wait has returned true within
            // the 30000 ms limit; otherwise the timeout exception is thrown.
            if (!Task.Factory.StartNew(() => isMatch = regex.IsMatch(text)).Wait(30000))
                throw new RegexTimeoutException();
            return isMatch;
        }

        /// <summary>
        /// Matches when the attribute's text appears among the values of a column of a DataTable
        /// that is stored as an attribute on the product workspace. A missing product, table or
        /// column gives a matcher that never matches. Lookup is exact and case-sensitive, because
        /// the dictionary uses the default string comparer.
        /// </summary>
        private MatchDelegate MatchInTableColumn(Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>> hashes, DynamicAttributeId dynamicAttributeId, AttributeIdAndColumnName columnSpecification)
        {
            Dictionary<string, bool> hash;

            if (columnSpecification == null)
                return dynamicObject => false;
            DataTable dataTable;
            if (useOriginalAttributeValues)
            {
                // The table lives on the product workspace, not on the searched object. Without a
                // product there is no table.
                dataTable = (product?.Workspace.GetOriginalAttributeValue(columnSpecification.AttributeId) as DataTable);
            }
            else
            {
                dataTable = (product?.Workspace.GetAttributeValue(columnSpecification.AttributeId) as DataTable);
            }

            if (dataTable == null)
                return dynamicObject => false;

            // The column name is checked before any row is read, so the row indexer below always
            // finds it.
            var columName = columnSpecification.ColumnName;
            if (!dataTable.Columns.Contains(columName))
                return dynamicObject => false;

            // The cache is keyed by column specification and shared by all tokens in one search,
            // so each table column is hashed once, even when interpreted tokens rebuild their
            // matcher for every object.
            hashes.TryGetValue(columnSpecification, out hash);
            if (hash == null)
            {
                hash = new Dictionary<string, bool>();
                foreach (DataRow row in dataTable.Rows)
                {
                    // Row values become strings; duplicates collapse into one key, and DBNull
                    // becomes an empty string.
                    hash[row[columName].ToString()] = true;
                }

                hashes.Add(columnSpecification, hash);
            }

            if (useOriginalAttributeValues)
            {
                return dynamicObject =>
                {
                    var text = dynamicObject.GetOriginalAttributeValueAsText(dynamicAttributeId);
                    return text != null && hash.ContainsKey(text);
                };
            }

            return dynamicObject =>
            {
                var text = dynamicObject.GetAttributeValueAsText(dynamicAttributeId);
                return text != null && hash.ContainsKey(text);
            };
        }

        /// <summary>
        /// Wraps a typed comparison with the read of either the current or the original value,
        /// chosen once when the matcher is built.
        /// </summary>
        private MatchDelegate GetObjectCompare(DynamicAttributeId dynamicAttributeId, Type dataType, Func<object, bool> compare)
        {
            if (useOriginalAttributeValues)
            {
                return (IDynamicObject dynamicObject) => ObjectCompareOriginalValue(dynamicObject, dynamicAttributeId, dataType, compare);
            }

            return (IDynamicObject dynamicObject) => ObjectCompare(dynamicObject, dynamicAttributeId, dataType, compare);
        }

        /// <summary>
        /// Requires the exact runtime type: an int attribute that holds a boxed long fails instead
        /// of being converted, which keeps the casts in the comparison lambdas valid.
        /// </summary>
        private bool ObjectCompare(IDynamicObject dynamicObject, DynamicAttributeId dynamicAttributeId, Type dataType, Func<object, bool> compare)
        {
            var val = dynamicObject.GetAttributeValue(dynamicAttributeId);
            if (val == null || val.GetType() != dataType)
                return false;
            return compare(val);
        }

        /// <summary>
        /// Same exact-type guard as ObjectCompare, applied to the original value.
        /// </summary>
        private bool ObjectCompareOriginalValue(IDynamicObject dynamicObject, DynamicAttributeId dynamicAttributeId, Type dataType, Func<object, bool> compare)
        {
            var val = dynamicObject.GetOriginalAttributeValue(dynamicAttributeId);
            if (val == null || val.GetType() != dataType)
                return false;
            return compare(val);
        }

        /// <summary>
        /// Wraps a text comparison with the read of either the current or the original text, chosen
        /// once when the matcher is built.
        /// </summary>
        private MatchDelegate GetStringCompare(DynamicAttributeId dynamicAttributeId, Func<string, bool> compare)
        {
            if (useOriginalAttributeValues)
            {
                return (IDynamicObject dynamicObject) => StringCompareOriginalValue(dynamicObject, dynamicAttributeId, compare);
            }
            return (IDynamicObject dynamicObject) => StringCompare(dynamicObject, dynamicAttributeId, compare);
        }

        /// <summary>
        /// Reads the value's text form; a null text fails before the comparison lambda runs, so the
        /// lambdas can call string methods on it directly.
        /// </summary>
        private bool StringCompare(IDynamicObject dynamicObject, DynamicAttributeId dynamicAttributeId, Func<string, bool> compare)
        {
            var val = dynamicObject.GetAttributeValueAsText(dynamicAttributeId);
            if (val == null || val.GetType() != typeof(string))
                return false;
            return compare(val);
        }

        /// <summary>
        /// Same null guard as StringCompare, applied to the original value's text.
        /// </summary>
        private bool StringCompareOriginalValue(IDynamicObject dynamicObject, DynamicAttributeId dynamicAttributeId, Func<string, bool> compare)
        {
            var val = dynamicObject.GetOriginalAttributeValueAsText(dynamicAttributeId);
            if (val == null || val.GetType() != typeof(string))
                return false;
            return compare(val);
        }

        /// <summary>
        /// Callback given to the script optimizer and interpreter for attribute lookups; a null
        /// context gives null, and the flag decides between current and original text.
        /// </summary>
        private string GetAttributeValue(IDynamicObject context, DynamicAttributeId attributeId)
        {
            if (context == null)
                return null;
            if (useOriginalAttributeValues)
            {
                return context.GetOriginalAttributeValueAsText(attributeId);
            }

            return context.GetAttributeValueAsText(attributeId);
        }

        /// <summary>
        /// Converts every token of a query into evaluated tokens once per search, keeping the group
        /// structure and sharing a single column cache among them.
        /// </summary>
        [Obfuscation(Exclude = true)]
        private class EvaluatedQueryExpression
        {
            /// <summary>
            /// One list per query group, in the same order and with the same token order as
            /// query.Tokens.
            /// </summary>
            private readonly List<List<EvaluatedQueryToken>> unions = new List<List<EvaluatedQueryToken>>();

            /// <summary>
            /// Passed to every matcher build so InColumn lookups reuse hashed table columns.
            /// </summary>
            private readonly Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>> columnHashes =
                new Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>>();

            /// <summary>
            /// Each token whose text is wrapped in triple braces is parsed as a script; if parsing
            /// fails, the token falls back to a simple token whose search text is the raw text,
            /// braces included.
            /// </summary>
            public EvaluatedQueryExpression(QueryExpression query, ProductSearcher productSearcher)
            {
                // The object lookups go through the product when there is one; without a product
                // they return null or an empty collection.
                var optimizer = new QueryJsOptimizer(StandardDynamicObjectTypes.GetAttributeIdByAttributeName,
                    productSearcher.GetAttributeValue,
                    id => productSearcher.product?.GetTopLevelObject(id),
                    id => productSearcher.product?.GetDynamicObjectCollectionForEditingSession(id) ?? new IDynamicObject[0],
                    QueryJsHelpers.GetAttributeNames, null);
                var parser = new QueryJsParser(optimizer);

                foreach (var tokens in query.Tokens)
                {
                    var evaluatedTokens = new List<EvaluatedQueryToken>(tokens.Count);
                    unions.Add(evaluatedTokens);
                    evaluatedTokens.AddRange(tokens.Select(token =>
                    {
                        var searchText = token.SearchText;
                        // Both the prefix and the suffix are needed; text with only one of them is
                        // treated literally.
                        if (searchText != null && searchText.StartsWith("{{{") && searchText.EndsWith("}}}"))
                        {
                            try
                            {
                                var statement = parser.Parse(searchText);
                                return (EvaluatedQueryToken)new EvaluatedInterpretedQueryToken(productSearcher, columnHashes, token, statement);
                            }
                            catch (QueryJsException)
                            {
                                // Ignore exception and use EvaluatedSimpleQueryToken below
                            }
                        }
                        // Simple tokens build their matcher here, once, for the whole search.
                        var matchFunction = productSearcher.GetMatchingFunction(columnHashes, token, searchText);
                        return new EvaluatedSimpleQueryToken(token, matchFunction);
                    }));
                }
            }

            public IEnumerable<List<EvaluatedQueryToken>> Tokens => unions;
        }

        /// <summary>
        /// Type ids read once and compared in GetSourceObject for every token and object.
        /// </summary>
        private static readonly DynamicObjectTypeId OccurrenceObjectTypeId = StandardDynamicObjectTypes.OccurrenceType.Id;
        private static readonly DynamicObjectTypeId ComponentOccurrenceObjectTypeId = StandardDynamicObjectTypes.ComponentOccurrenceType.Id;
        private static readonly DynamicObjectTypeId ComponentObjectTypeId = StandardDynamicObjectTypes.ComponentType.Id;
        private static readonly DynamicObjectTypeId InstanceObjectTypeId = StandardDynamicObjectTypes.InstanceType.Id;
        private static readonly DynamicObjectTypeId GdtObjectTypeId = StandardDynamicObjectTypes.GdtType.Id;
        private static readonly DynamicObjectTypeId OverlayTextBoxObjectTypeId = StandardDynamicObjectTypes.OverlayTextBoxType.Id;
        private static readonly DynamicObjectTypeId SupplementalGeometryTypeId = StandardDynamicObjectTypes.SupplementalGeometryType.Id;
        private static readonly DynamicObjectTypeId ViewObjectTypeId = StandardDynamicObjectTypes.ViewType.Id;

        /// <summary>
        /// Base for a token that is ready to evaluate: it picks the object a token applies to and
        /// exposes its Not flag, relationship and matcher.
        /// </summary>
        [Obfuscation(Exclude = true)]
        private abstract class EvaluatedQueryToken
        {
            private readonly DynamicObjectTypeId objectTypeId;

            protected EvaluatedQueryToken(QueryToken token)
            {
                objectTypeId = token.ObjectTypeId;
                Not = token.Not;
                Relationship = token.Relationship;
            }

            public IDynamicObject GetSourceObject(IDynamicObjectWithHierarchy obj)
            {
                return GetSourceObject(objectTypeId, obj);
            }
            /// <summary>
            /// Maps an object to the sub-object of the token's type. A direct type match or the
            /// generic occurrence type returns the object itself; known occurrence kinds return
            /// their wrapped part; every other case returns null, which fails the token. Example: a
            /// component token on a component occurrence gives its DagComponent, while the same
            /// token on a GDT occurrence gives null.
            /// </summary>
            private static IDynamicObject GetSourceObject(DynamicObjectTypeId objectTypeId, IDynamicObjectWithHierarchy obj)
            {
                if (objectTypeId == obj.ObjectType.Id)
                    return obj;

                // Any occurrence satisfies a token for the generic occurrence type, whatever its
                // concrete type.
                if (objectTypeId == OccurrenceObjectTypeId && obj is ICadOccurrence)
                    return obj;

                if (obj is ICadComponentOccurrence componentOccurrence)
                {
                    if (objectTypeId == ComponentOccurrenceObjectTypeId)
                        return componentOccurrence;
                    if (objectTypeId == ComponentObjectTypeId)
                        return componentOccurrence.DagComponent;
                    if (objectTypeId == InstanceObjectTypeId)
                        return componentOccurrence.Instance;
                    return null;
                }

                if (obj is ICadGdtOccurrence gdtOccurrence)
                {
                    if (objectTypeId == GdtObjectTypeId)
                        return gdtOccurrence.Gdt;
                    return null;
                }

                if (obj is ICadOverlayTextBoxOccurrence overlayText)
                {
                    if (objectTypeId == OverlayTextBoxObjectTypeId)
                        return overlayText.OverlayTextBox;
                    return null;
                }

                if (obj is ICadDisplayableChildOccurrence displayableChild)
                {
                    if (objectTypeId == SupplementalGeometryTypeId)
                        return displayableChild.DisplayableChild;
                    return null;
                }

                if (obj is ICadViewOccurrence viewOccurrence)
                {
                    if (objectTypeId == ViewObjectTypeId)
                        return viewOccurrence.View;
                    return null;
                }

                return null;
            }

            /// <summary>
            /// Simple tokens ignore context, because their matcher does not depend on the object
            /// being tested.
            /// </summary>
            public virtual void SetContext(IDynamicObject value) { }

            public bool Not { get; }

            public QueryRelationship Relationship { get; }

            public abstract MatchDelegate MatchFunction { get; }
        }

        /// <summary>
        /// Token whose search text comes from a script run against each object being tested.
        /// </summary>
        [Obfuscation(Exclude = true)]
        private class EvaluatedInterpretedQueryToken : EvaluatedQueryToken
        {
            private readonly ProductSearcher productSearcher;
            private readonly Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>> columnHashes;
            private readonly QueryJsAstNode statement;
            private readonly QueryJsInterpreter interpreter;
            private readonly QueryToken token;

            public EvaluatedInterpretedQueryToken(ProductSearcher productSearcher,
                Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>> columnHashes,
                QueryToken token, QueryJsAstNode statement) : base(token)
            {
                this.token = token;
                this.productSearcher = productSearcher;
                this.columnHashes = columnHashes;
                this.statement = statement;
                // Built once per token and reused for every object; SetContext changes its object
                // context before each evaluation.
                interpreter = new QueryJsInterpreter(StandardDynamicObjectTypes.GetAttributeIdByAttributeName,
                    productSearcher.GetAttributeValue, null,
                    id => productSearcher.product?.GetTopLevelObject(id),
                    id => productSearcher.product?.GetDynamicObjectCollectionForEditingSession(id) ?? new IDynamicObject[0],
                    QueryJsHelpers.GetAttributeNames, null);
                // Only string results are allowed, which is what the cast to string in
                // MatchFunction depends on.
                interpreter.SetAllowedReturnTypes(new Type[] { typeof(string) });
            }

            public override void SetContext(IDynamicObject value)
            {
                interpreter.ObjectContext = value;
            }

            /// <summary>
            /// Each read runs the script for the current context and builds a new matcher from the
            /// result, so Passes must call SetContext first. A script error leaves the text null:
            /// Contains-style operators then never match, and Equals becomes an IsNull test.
            /// </summary>
            public override MatchDelegate MatchFunction
            {
                get
                {
                    string searchText = null;
                    try
                    {
                        searchText = (string)interpreter.Interpret(statement);
                    }
                    catch (QueryJsException)
                    {
                        // Use null search text
                    }
                    return productSearcher.GetMatchingFunction(columnHashes, token, searchText);
                }
            }
        }

        /// <summary>
        /// Token whose matcher is fixed at construction from its literal search text.
        /// </summary>
        [Obfuscation(Exclude = true)]
        private class EvaluatedSimpleQueryToken : EvaluatedQueryToken
        {
            public EvaluatedSimpleQueryToken(QueryToken token, MatchDelegate matchFunction) : base(token)
            {
                MatchFunction = matchFunction;
            }

            public override MatchDelegate MatchFunction { get; }
        }
    }
}
