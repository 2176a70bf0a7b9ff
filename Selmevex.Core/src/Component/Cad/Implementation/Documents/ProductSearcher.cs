/*
 * Finds the objects of a CAD product that satisfy a query expression and returns them lazily as
 * CAD entities. A query is a list of unions: an object matches when every token of at least one
 * union passes. Building an EvaluatedQueryExpression turns each token into a match delegate.
 * Tokens whose search text is wrapped in triple braces are instead interpreted per object to
 * produce that text. For each candidate, the token's relationship picks the related objects to
 * test, GetSourceObject maps each to the token's object type, and Passes applies Not. A regex
 * running past its timeout stops the rest of the search.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Logging.Documents;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Documents;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
	/// <summary>
	/// Holds the product, the search options and an attribute resolver; the options fixed at
	/// construction decide, for every matcher built later, whether current or original attribute
	/// values are read.
	/// </summary>
	public class ProductSearcher
	{
		/// <summary>
		/// Raised only by ExecuteRegExpWithTimeout and caught only in SatisfiesQuery, where it sets
		/// the shared abort flag instead of escaping from the LINQ filter in Search.
		/// </summary>
		[Obfuscation(Exclude = true)]
		private class RegexTimeoutException : Exception
		{

		}

		/// <summary>
		/// Parsing styles for turning search text into a typed value. With the current culture
		/// "12-" parses as -12 through AllowTrailingSign, and an en-US " 1,200.5 " parses as 1200.5
		/// for decimal. Integer types accept a decimal point only when the fraction is zero: "3.0"
		/// gives 3, while "1.5" fails.
		/// </summary>
		private const NumberStyles LenientNumberStyles =  NumberStyles.AllowLeadingWhite
												| NumberStyles.AllowTrailingWhite
												| NumberStyles.AllowLeadingSign
												| NumberStyles.AllowTrailingSign
												| NumberStyles.AllowDecimalPoint
												| NumberStyles.AllowThousands
												| NumberStyles.AllowExponent
												| NumberStyles.AllowCurrencySymbol;

		/// <summary>
		/// Holds the same flags as LenientNumberStyles; used only where attribute text is parsed as
		/// double for the numeric fallback in MatchGreaterThan and MatchLessThan.
		/// </summary>
		private const NumberStyles LenientNumberStylesFloatingPoint = NumberStyles.AllowLeadingWhite
																	  | NumberStyles.AllowTrailingWhite
																	  | NumberStyles.AllowLeadingSign
																	  | NumberStyles.AllowTrailingSign
																	  | NumberStyles.AllowDecimalPoint
																	  | NumberStyles.AllowThousands
																	  | NumberStyles.AllowExponent
																	  | NumberStyles.AllowCurrencySymbol;

		/// <summary>
		/// Tests one source object and returns the raw match; Passes applies the token's Not flag
		/// afterwards.
		/// </summary>
		private delegate bool MatchDelegate(IDynamicObject dynamicObject);

		private readonly ICadProduct product;
		/// <summary>
		/// Maps a token's Lbaid to a DynamicAttributeId for a given object type, both when
		/// validating tokens and when building matchers.
		/// </summary>
		private readonly LateBindingAttributeIdResolver lbaidResolver = new LateBindingAttributeIdResolver();
		/// <summary>
		/// When true, every matcher reads GetOriginalAttributeValue or its text form instead of the
		/// current value.
		/// </summary>
		private readonly bool useOriginalAttributeValues;
		/// <summary>
		/// When true, GetObjectCollection also yields the product's user-defined views, wrapped as
		/// view occurrences under the root occurrence.
		/// </summary>
		private readonly bool includeUserCreatedViews;

		public ProductSearcher(ICadProduct product, bool useOriginalAttributeValues = false, bool includeUserCreatedViews = false)
		{
			this.product = product;
			this.useOriginalAttributeValues = useOriginalAttributeValues;
			this.includeUserCreatedViews = includeUserCreatedViews;
		}

		/// <summary>
		/// An empty query counts as bad; otherwise the unions are flattened and the query is bad as
		/// soon as any single token fails IsBadQueryToken.
		/// </summary>
		public bool IsBadQuery(QueryExpression query)
		{
			if (query.IsEmpty)
			{
				return true;
			}

			return query.Tokens.SelectMany(l => l, (l, t) => new {l, t}).Where(a => IsBadQueryToken(a.t)).Select(a => a.t).Any();
		}

		/// <summary>
		/// Checks order matters: Wildcard and All attribute ids are accepted before the attribute
		/// lookup, and IsNull is accepted before the InTableColumn checks, so an IsNull token never
		/// needs a column specification.
		/// </summary>
		private bool IsBadQueryToken(QueryToken token)
		{
			DynamicObjectTypeId objTypeId = token.ObjectTypeId;
			if (objTypeId == DynamicObjectTypeId.InvalidId)
			{
				return true;
			}
			IDynamicObjectType objType = StandardDynamicObjectTypes.TypeById(objTypeId);
			
			DynamicAttributeId attId = lbaidResolver.GetAttributeId(objType, token.Lbaid);

			if (attId == DynamicAttributeId.WildcardId
				|| attId == DynamicAttributeId.AllId)
			{
				return false;
			}
			// A missing attribute makes the token bad only when no attribute name was given; with
			// a name present the token passes here, and GetMatchingFunction later gives it an
			// IsNull-only matcher.
			if (objType.GetAttribute(attId) == null && String.IsNullOrEmpty(token.Lbaid.AttributeName))
			{
				return true;
			}
			
			if (token.Operator == QueryOperator.IsNull)
			{
				return false;
			}

			if (token.Operator == QueryOperator.InTableColumn)
			{
				// InTableColumn needs a column specification that names a concrete table attribute
				// (not Invalid, All, Empty or Wildcard) and a non-empty column name.
				if (token.ColumnSpecification == null)
				{
					return true;
				}
				DynamicAttributeId columnAttId = token.ColumnSpecification.AttributeId;
				if (columnAttId == DynamicAttributeId.InvalidId
					|| columnAttId == DynamicAttributeId.AllId
					|| columnAttId == DynamicAttributeId.EmptyId
					|| columnAttId == DynamicAttributeId.WildcardId
					|| string.IsNullOrEmpty(token.ColumnSpecification.ColumnName))
				{
					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// Parses searchText into the CLR type given by dataType, using the current culture. Null
		/// is returned when the text is empty, when parsing fails (badData true) or when dataType
		/// is not one of the listed types (badData false). Callers test the result for null and
		/// fall back to text comparison.
		/// </summary>
		private static object GetSearchNumber(string searchText, Type dataType, out bool badData)
		{
			badData = false;
			// Only the empty string is caught here; null text reaches TryParse, which fails, so
			// null search text also ends with badData true and a null result.
			if (searchText == "")
			{
				badData = true;
				return null;
			}

			object searchNumber = null;

			if (dataType == typeof(decimal))
			{
				decimal decimalValue;
				badData = !decimal.TryParse(searchText, LenientNumberStyles, CultureInfo.CurrentCulture, out decimalValue);
				searchNumber = decimalValue;
			}
			else if (dataType == typeof(double))
			{
				double doubleValue;
				badData = !double.TryParse(searchText, LenientNumberStyles, CultureInfo.CurrentCulture, out doubleValue);
				searchNumber = doubleValue;
			}
			else if (dataType == typeof(float))
			{
				float floatValue;
				badData = !float.TryParse(searchText, LenientNumberStyles, CultureInfo.CurrentCulture, out floatValue);
				searchNumber = floatValue;
			}
			else if (dataType == typeof(int))
			{
				int intValue;
				badData = !int.TryParse(searchText, LenientNumberStyles, CultureInfo.CurrentCulture, out intValue);
				searchNumber = intValue;
			}

			else if (dataType == typeof(uint))
			{
				uint uintValue;
				badData = !uint.TryParse(searchText, LenientNumberStyles, CultureInfo.CurrentCulture, out uintValue);
				searchNumber = uintValue;
			}

			else if (dataType == typeof(long))
			{
				long longValue;
				badData = !long.TryParse(searchText, LenientNumberStyles, CultureInfo.CurrentCulture, out longValue);
				searchNumber = longValue;
			}

			else if (dataType == typeof(ulong))
			{
				ulong ulongValue;
				badData = !ulong.TryParse(searchText, LenientNumberStyles, CultureInfo.CurrentCulture, out ulongValue);
				searchNumber = ulongValue;
			}

			else if (dataType == typeof(short))
			{
				short shortValue;
				badData = !short.TryParse(searchText, LenientNumberStyles, CultureInfo.CurrentCulture, out shortValue);
				searchNumber = shortValue;
			}

			else if (dataType == typeof(ushort))
			{
				ushort ushortValue;
				badData = !ushort.TryParse(searchText, LenientNumberStyles, CultureInfo.CurrentCulture, out ushortValue);
				searchNumber = ushortValue;
			}
			else if (dataType == typeof(DateTime))
			{
				DateTime dateTimeValue;
				// parse with AllowWhiteSpaces, all other values are numeric and don't need trim
				badData = !DateTime.TryParse(searchText, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out dateTimeValue);
				// A failed date parse is not reported as bad data; searchNumber stays null, so the
				// caller still treats the value as unparsed and falls back to text comparison.
				if (badData)
				{
					badData = false;
				}
				else
				{
					searchNumber = dateTimeValue;
				}
			}

			// TryParse leaves a default value such as 0 in the out variable on failure, so the
			// boxed result is discarded here rather than letting a failed parse compare as zero.
			if (badData)
			{
				searchNumber = null;
			}
			return searchNumber;
		}

		/// <summary>
		/// Returns an empty array for a missing product or when building the evaluated query throws
		/// DynamicAttributeNotFoundException, which is logged with the query. Otherwise the
		/// returned sequence is lazy: matching runs only while the caller enumerates it, and each
		/// candidate is cast to ICadEntity at that point.
		/// </summary>
		public IEnumerable<ICadEntity> Search(QueryExpression query)
		{
			if (product == null)
			{
				return new ICadEntity[0];
			}
			ICadAssemblyOccurrence rootOccurence = product.RootOccurrence;
			EvaluatedQueryExpression evaluatedQuery;
			try
			{
				evaluatedQuery = new EvaluatedQueryExpression(query, this);
			}
			catch (DynamicAttributeNotFoundException e)
			{
				LoggingDocument.LogError(string.Format("Bad Query: '{0}' Missing Attribute: '{1}'", query, e.Message));
				return new ICadEntity[0];
			}

			IEnumerable<IDynamicObjectWithHierarchy> objCollection = GetObjectCollection(rootOccurence);

#pragma warning disable 612,618
			// Shared between the filter lambda and SatisfiesQuery; once a regex times out it
			// becomes true and every later candidate is rejected without being tested.
			bool abort = false;
#pragma warning restore 612,618

			return objCollection.Where(obj => !abort && SatisfiesQuery(evaluatedQuery, obj, ref abort)).Cast<ICadEntity>();
		}

		/// <summary>
		/// Candidates are every occurrence except the root and except body occurrences, then the
		/// optional user views, then the document's pages and documents, in that order.
		/// </summary>
		private IEnumerable<IDynamicObjectWithHierarchy> GetObjectCollection(ICadAssemblyOccurrence rootOccurrence)
		{
			IEnumerable<IDynamicObjectWithHierarchy> objCollection = product.AllOccurrencesExceptRoot.Where(o => !(o is ICadBodyOccurrence));
			if (includeUserCreatedViews && rootOccurrence != null)
			{
				// Views are only added when a root occurrence exists, because each wrapper is
				// built with the root occurrence.
				objCollection = objCollection.Concat(product.UserDefinedViews.Select(v => new CadDocViewOccurrence(null, v, rootOccurrence)));
			}
			ICadDocument doc = product;
			objCollection = objCollection.Concat(doc.DocumentPages).Concat(doc.Documents);
			return objCollection;
		}

		/// <summary>
		/// Treats the outer lists as alternatives and each inner list as a conjunction. A union
		/// with no tokens is satisfied at once, while a query with no unions matches nothing.
		/// Within a union, evaluation stops at the first failing token; across unions it stops at
		/// the first satisfied one.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "PossibleMultipleEnumeration")] // ReSharper: Avoid multiple enumerations of same collection for simplified code
		private static bool SatisfiesQuery(EvaluatedQueryExpression evaluatedQuery, IDynamicObjectWithHierarchy obj, ref bool abort)
		{
			try
			{
				foreach (List<EvaluatedQueryToken> q in evaluatedQuery.Tokens)
				{
					bool qSatisfied = true;
					foreach (EvaluatedQueryToken token in q)
					{
						switch (token.Relationship)
						{
							case QueryRelationship.CurrentAttribute:
								if (!Passes(obj, token.GetSourceObject(obj), token))
								{
									qSatisfied = false;
								}
								break;
							case QueryRelationship.Parent:
								// A Parent token fails for objects without a parent instead of
								// testing a null source.
								if (!(obj.ParentDynamic != null && Passes(obj, token.GetSourceObject(obj.ParentDynamic), token)))
								{
									qSatisfied = false;
								}
								break;
							case QueryRelationship.AncestorAny:
								// This case demands that every ancestor passes and that at least
								// one exists; a top-level object therefore fails. GetAncestors is
								// lazy, so the ancestor chain is walked once for All and again for
								// Any.
								IEnumerable<IDynamicObjectWithHierarchy> ancestors = GetAncestors(obj);
								if (!(ancestors.All(a => Passes(obj, token.GetSourceObject(a), token))
									&& ancestors.Any()))
								{
									qSatisfied = false;
								}
								break;
							case QueryRelationship.AncestorSingle:
								if (!GetAncestors(obj).Any(a => Passes(obj, token.GetSourceObject(a), token)))
								{
									qSatisfied = false;
								}
								break;
							case QueryRelationship.DescendantAll:
								// DescendantAll, ChildAll and SiblingAll each require a non-empty
								// set whose members all pass, so an object with no children or
								// siblings fails these tokens rather than passing vacuously.
								IEnumerable<IDynamicObjectWithHierarchy> descendants = obj.GetAllDescendants();
								if (!(descendants.Any() && descendants.All(a => Passes(obj, token.GetSourceObject(a), token))))
								{
									qSatisfied = false;
								}
								break;
							case QueryRelationship.DescendantSingle:
								if (!obj.GetAllDescendants().Any(a => Passes(obj, token.GetSourceObject(a), token)))
								{
									qSatisfied = false;
								}
								break;
							case QueryRelationship.ChildAll:
								IEnumerable<IDynamicObjectWithHierarchy> children = obj.GetChildren();
								if (!(children.Any() && children.All(a => Passes(obj, token.GetSourceObject(a), token))))
								{
									qSatisfied = false;
								}
								break;
							case QueryRelationship.ChildSingle:
								if (!obj.GetChildren().Any(a => Passes(obj, token.GetSourceObject(a), token)))
								{
									qSatisfied = false;
								}
								break;
							case QueryRelationship.SiblingAll:
								IEnumerable<IDynamicObjectWithHierarchy> siblings = GetSiblings(obj);
								if (!(siblings.All(a => Passes(obj, token.GetSourceObject(a), token)) && siblings.Any()))
								{
									qSatisfied = false;
								}
								break;
							case QueryRelationship.SiblingSingle:
								if (!GetSiblings(obj).Any(a => Passes(obj, token.GetSourceObject(a), token)))
								{
									qSatisfied = false;
								}
								break;
							default:
								// Reaching this throws for a relationship value that has no case
								// here; only RegexTimeoutException is caught below, so this
								// exception propagates to whoever enumerates the Search result.
								throw new NotImplementedException("relationship not supported");
						}
						if (!qSatisfied)
						{
							break;
						}
					}
					if (qSatisfied)
					{
						return true;
					}
				}
				return false;
			}
			catch (RegexTimeoutException)
			{
				// The timeout is handled per object but affects the whole search: this object is
				// rejected and the abort flag stops all remaining candidates.
				LoggingDocument.LogError(@"A regular expression specified by a query exceeded the execution timeout. It may be due to ""catastrophic backtracking"". Try re-writing the regular expression to remove repeating or alternating tokens within a group that is also repeated, etc..");
				// abort the entire search and return
				abort = true;
				return false;
			}
		}

		/// <summary>
		/// Siblings are the parent's other children, compared by reference; an object with no
		/// parent has an empty sibling set.
		/// </summary>
		private static IEnumerable<IDynamicObjectWithHierarchy> GetSiblings(IDynamicObjectWithHierarchy obj)
		{
			return obj.ParentDynamic?.GetChildren().Where(o => o != obj) ?? new IDynamicObjectWithHierarchy[0];
		}

		/// <summary>
		/// Yields the parent, then the grandparent and so on up to the top, excluding the object
		/// itself.
		/// </summary>
		private static IEnumerable<IDynamicObjectWithHierarchy> GetAncestors(IDynamicObjectWithHierarchy obj)
		{
			IDynamicObjectWithHierarchy parent = obj.ParentDynamic;
			while (parent != null)
			{
				yield return parent;
				parent = parent.ParentDynamic;
			}
		}

		/// <summary>
		/// A source object that could not be mapped to the token's object type always fails, even
		/// for a Not token. Otherwise the result is the match XOR Not: with Not set, a false match
		/// passes and a true match fails.
		/// </summary>
		private static bool Passes(IDynamicObject obj, IDynamicObject sourceObject, EvaluatedQueryToken token)
		{
			if (sourceObject == null)
			{
				return false;
			}

			// Must run before MatchFunction is read, because an interpreted token evaluates its
			// expression against this context object when the getter is read.
			token.SetContext(obj);

			bool nonInvertedResult = token.MatchFunction(sourceObject);
			if (token.Not && !nonInvertedResult
				|| !token.Not && nonInvertedResult)
			{
				return true;
			}
			return false;
		}
		#region Matching
		/// <summary>
		/// Resolves the token's attribute and builds its matcher. For Wildcard and All, one matcher
		/// per attribute of the object type is combined: Wildcard uses Any and All uses All, and
		/// both are swapped when Not is set, before Passes applies the inversion.
		/// </summary>
		private MatchDelegate GetMatchingFunction(Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>> columnHashes, QueryToken token, string searchText)
		{
			IDynamicObjectType objType = StandardDynamicObjectTypes.TypeById(token.ObjectTypeId);
			
			DynamicAttributeId attId = lbaidResolver.GetAttributeId(objType, token.Lbaid);

			if (attId == DynamicAttributeId.WildcardId
				|| attId == DynamicAttributeId.AllId)
			{
				MatchDelegate[] matchDelegates = objType.Attributes.Select(att => GetMatchingFunction(columnHashes, token, att.Id, searchText, att)).ToArray();
				if (attId == DynamicAttributeId.WildcardId)
				{
					return token.Not
						? new MatchDelegate(dynamicObject => matchDelegates.All(t => t(dynamicObject)))
						: new MatchDelegate(dynamicObject => matchDelegates.Any(t => t(dynamicObject)));
				}
				return token.Not
					? new MatchDelegate(dynamicObject => matchDelegates.Any(t => t(dynamicObject)))
					: new MatchDelegate(dynamicObject => matchDelegates.All(t => t(dynamicObject)));
			}

			IDynamicAttributeType attributeType = objType.GetAttribute(attId);
			// An attribute that the object type lacks gives a constant matcher: true for IsNull
			// and false for every other operator, before Not is applied.
			if (attributeType == null)
			{
				if (token.Operator == QueryOperator.IsNull)
				{
					return delegate
					{
						return true;
					};
				}
				else
				{
					return delegate
					{
						return false;
					};
				}
			}
			return GetMatchingFunction(columnHashes, token, attId, searchText, attributeType);
		}

		/// <summary>
		/// Dispatches on the operator; only Equals, IsGreaterThan and IsLessThan use the attribute
		/// type, to attempt a typed comparison first. An operator outside the listed cases throws
		/// ArgumentOutOfRangeException while the query is being built.
		/// </summary>
		private MatchDelegate GetMatchingFunction(Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>> columnHashes, QueryToken token, DynamicAttributeId attributeId, string searchText, IDynamicAttributeType attributeType)
		{
			switch (token.Operator)
			{
				case QueryOperator.IsNull:
					return MatchNull(attributeId);
				case QueryOperator.Contains:
					return MatchContains(attributeId, searchText);
				case QueryOperator.StartsWith:
					return MatchStartsWith(attributeId, searchText);
				case QueryOperator.EndsWith:
					return MatchEndsWith(attributeId, searchText);
				case QueryOperator.Equals:
					return MatchEquals(attributeId, searchText, attributeType);
				case QueryOperator.IsGreaterThan:
					return MatchGreaterThan(attributeId, searchText, attributeType);
				case QueryOperator.IsLessThan:
					return MatchLessThan(attributeId, searchText, attributeType);
				case QueryOperator.RegularExpression:
					return MatchRegularExpression(attributeId, searchText);
				case QueryOperator.InTableColumn:
					return MatchInTableColumn(columnHashes, attributeId, token.ColumnSpecification);
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Null here means the raw attribute value object, not its text form, so an attribute whose
		/// value renders to empty text does not count as null.
		/// </summary>
		private MatchDelegate MatchNull(DynamicAttributeId dynamicAttributeId)
		{
			return useOriginalAttributeValues
				? new MatchDelegate(dynamicObject => dynamicObject.GetOriginalAttributeValue(dynamicAttributeId) == null)
				: new MatchDelegate(dynamicObject => dynamicObject.GetAttributeValue(dynamicAttributeId) == null);
		}

		private MatchDelegate MatchContains(DynamicAttributeId dynamicAttributeId, string searchText)
		{
			// Like the StartsWith and EndsWith matchers, this compares case-insensitively in the
			// current culture and never matches when the search text is null, for example after an
			// expression token failed to evaluate.
			return GetStringCompare(dynamicAttributeId, value => searchText != null && value.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) != -1);
		}

		private MatchDelegate MatchStartsWith(DynamicAttributeId dynamicAttributeId, string searchText)
		{
			return GetStringCompare(dynamicAttributeId, value => searchText != null && value.StartsWith(searchText, StringComparison.CurrentCultureIgnoreCase));
		}

		private MatchDelegate MatchEndsWith(DynamicAttributeId dynamicAttributeId, string searchText)
		{
			return GetStringCompare(dynamicAttributeId, value => searchText != null && value.EndsWith(searchText, StringComparison.CurrentCultureIgnoreCase));
		}

		/// <summary>
		/// Null search text turns Equals into an IsNull test. Otherwise a value parsed to the
		/// attribute's data type gives a typed equality test, and any other text gives
		/// case-insensitive text equality. For example, "1.50" against a decimal attribute matches
		/// a stored 1.5m, which a text comparison would not.
		/// </summary>
		private MatchDelegate MatchEquals(DynamicAttributeId dynamicAttributeId, string searchText, IDynamicAttributeType attributeType)
		{
			if (searchText == null)
			{
				return MatchNull(dynamicAttributeId);
			}
			Type dataType = attributeType.DataType;
			bool badData;
			// ignore badData value.  Just ignore the type checking and resort to string compare in the event of an error
			object searchNumber;
			searchNumber = GetSearchNumber(searchText, dataType, out badData);
			if (searchNumber != null)
			{
				// Null comes back only for types outside the listed numeric and DateTime types,
				// which cannot happen when GetSearchNumber produced a value; the check still keeps
				// the text fallback reachable.
				MatchDelegate matchDelegate = MatchObjectEquals(dynamicAttributeId, dataType, searchNumber);
				if (matchDelegate != null)
				{
					return matchDelegate;
				}
			}
			return GetStringCompare(dynamicAttributeId, value => value.Equals(searchText, StringComparison.CurrentCultureIgnoreCase));
		}

		/// <summary>
		/// Each lambda captures the parsed search value and unboxes both sides to dataType;
		/// GetObjectCompare's exact type check ensures the stored value really is of that type
		/// before the cast runs.
		/// </summary>
		private MatchDelegate MatchObjectEquals(DynamicAttributeId dynamicAttributeId, Type dataType, object searchNumber)
		{
			if (dataType == typeof(decimal))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((decimal)value) == ((decimal)searchNumber));
			}

			if (dataType == typeof(double))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((double)value) == ((double)searchNumber));
			}

			if (dataType == typeof(float))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((float)value) == ((float)searchNumber));
			}

			if (dataType == typeof(int))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((int)value) == ((int)searchNumber));
			}

			if (dataType == typeof(uint))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((uint)value) == ((uint)searchNumber));
			}

			if (dataType == typeof(long))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((long)value) == ((long)searchNumber));
			}

			if (dataType == typeof(ulong))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((ulong)value) == ((ulong)searchNumber));
			}

			if (dataType == typeof(short))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((short)value) == ((short)searchNumber));
			}

			if (dataType == typeof(ushort))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((ushort)value) == ((ushort)searchNumber));
			}

			if (dataType == typeof(DateTime))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((DateTime)value) == ((DateTime)searchNumber));
			}

			return null;
		}
		
		/// <summary>
		/// Tries three strategies in order. First comes a typed comparison when the text parses to
		/// the attribute's data type. Next, when the text parses as a double, each value is
		/// compared numerically if its own text parses, else as text. Otherwise it falls back to a
		/// plain case-insensitive text comparison.
		/// </summary>
		private MatchDelegate MatchGreaterThan(DynamicAttributeId dynamicAttributeId, string searchText, IDynamicAttributeType attributeType)
		{
			Type dataType = attributeType.DataType;
			bool badData;
			// ignore badData value.  Just ignore the type checking and resort to string compare in the event of an error
			object searchNumber;
			searchNumber = GetSearchNumber(searchText, dataType, out badData);
			if (searchNumber != null)
			{
				MatchDelegate matchDelegate = MatchObjectGreaterThan(dynamicAttributeId, dataType, searchNumber);
				if (matchDelegate != null)
				{
					return matchDelegate;
				}
			}

			// The second parse treats any attribute, including a string one, as possibly numeric.
			// For example, with search text "9" a string value "10" compares greater numerically,
			// though "10" sorts before "9" as text.
			searchNumber = GetSearchNumber(searchText, typeof(double), out badData);
			if (searchNumber == null || badData)
			{
				return GetStringCompare(dynamicAttributeId, value => string.Compare(value, searchText, StringComparison.CurrentCultureIgnoreCase) > 0);
			}

			double number = (double)searchNumber;
			return GetStringCompare(dynamicAttributeId, delegate(string value)
			{
				if (value != null)
				{
					double doubleValue;
					if (double.TryParse(value, LenientNumberStylesFloatingPoint, CultureInfo.CurrentCulture, out doubleValue))
					{
						return doubleValue > number;
					}
					return string.Compare(value, searchText, StringComparison.CurrentCultureIgnoreCase) > 0;
				}
				return false;
			});
		}

		/// <summary>
		/// Mirrors MatchObjectEquals with a strict greater-than test; a stored value of another
		/// runtime type never matches.
		/// </summary>
		private MatchDelegate MatchObjectGreaterThan(DynamicAttributeId dynamicAttributeId, Type dataType, object searchNumber)
		{
			if (dataType == typeof(decimal))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((decimal)value) > ((decimal)searchNumber));
			}

			if (dataType == typeof(double))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((double)value) > ((double)searchNumber));
			}

			if (dataType == typeof(float))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((float)value) > ((float)searchNumber));
			}

			if (dataType == typeof(int))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((int)value) > ((int)searchNumber));
			}

			if (dataType == typeof(uint))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((uint)value) > ((uint)searchNumber));
			}

			if (dataType == typeof(long))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((long)value) > ((long)searchNumber));
			}

			if (dataType == typeof(ulong))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((ulong)value) > ((ulong)searchNumber));
			}

			if (dataType == typeof(short))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((short)value) > ((short)searchNumber));
			}

			if (dataType == typeof(ushort))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((ushort)value) > ((ushort)searchNumber));
			}

			if (dataType == typeof(DateTime))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((DateTime)value) > ((DateTime)searchNumber));
			}

			return null;
		}

		/// <summary>
		/// Follows the same three-step order as MatchGreaterThan with every comparison reversed.
		/// </summary>
		private MatchDelegate MatchLessThan(DynamicAttributeId dynamicAttributeId, string searchText,
			IDynamicAttributeType attributeType)
		{
			Type dataType = attributeType.DataType;
			bool badData;
			// ignore badData value.  Just ignore the type checking and resort to string compare in the event of an error
			object searchNumber;
			searchNumber = GetSearchNumber(searchText, dataType, out badData);
			if (searchNumber != null)
			{
				MatchDelegate matchDelegate = MatchObjectLessThan(dynamicAttributeId, dataType, searchNumber);
				if (matchDelegate != null)
				{
					return matchDelegate;
				}
			}

			searchNumber = GetSearchNumber(searchText, typeof(double), out badData);
			if (searchNumber == null || badData)
			{
				return GetStringCompare(dynamicAttributeId, value => string.Compare(value, searchText, StringComparison.CurrentCultureIgnoreCase) < 0);
			}

			double number = (double)searchNumber;
			return GetStringCompare(dynamicAttributeId, delegate(string value)
			{
				if (value != null)
				{
					double doubleValue;
					if (double.TryParse(value, LenientNumberStylesFloatingPoint, CultureInfo.CurrentCulture, out doubleValue))
					{
						return doubleValue < number;
					}
					return string.Compare(value, searchText, StringComparison.CurrentCultureIgnoreCase) < 0;
				}
				return false;
			});
		}

		/// <summary>
		/// Mirrors MatchObjectGreaterThan with a strict less-than test.
		/// </summary>
		private MatchDelegate MatchObjectLessThan(DynamicAttributeId dynamicAttributeId, Type dataType, object searchNumber)
		{
			if (dataType == typeof(decimal))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((decimal)value) < ((decimal)searchNumber));
			}

			if (dataType == typeof(double))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((double)value) < ((double)searchNumber));
			}

			if (dataType == typeof(float))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((float)value) < ((float)searchNumber));
			}

			if (dataType == typeof(int))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((int)value) < ((int)searchNumber));
			}

			if (dataType == typeof(uint))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((uint)value) < ((uint)searchNumber));
			}

			if (dataType == typeof(long))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((long)value) < ((long)searchNumber));
			}

			if (dataType == typeof(ulong))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((ulong)value) < ((ulong)searchNumber));
			}

			if (dataType == typeof(short))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((short)value) < ((short)searchNumber));
			}

			if (dataType == typeof(ushort))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((ushort)value) < ((ushort)searchNumber));
			}

			if (dataType == typeof(DateTime))
			{
				return GetObjectCompare(dynamicAttributeId, dataType, value => ((DateTime)value) < ((DateTime)searchNumber));
			}

			return null;
		}

		/// <summary>
		/// The pattern is compiled once per built matcher. A pattern the Regex constructor rejects,
		/// including a null pattern, yields a matcher that never matches rather than an error.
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
				return delegate
				{
					return false;
				};
			}
			return useOriginalAttributeValues
				? new MatchDelegate(dynamicObject => ExecuteRegExpWithTimeout(regex, dynamicObject.GetOriginalAttributeValueAsText(dynamicAttributeId)))
				: new MatchDelegate(dynamicObject => ExecuteRegExpWithTimeout(regex, dynamicObject.GetAttributeValueAsText(dynamicAttributeId)));
		}

		/// <summary>
		/// Runs IsMatch on a separate task and waits up to 30000 ms, which is 30 seconds. Null text
		/// never matches.
		/// </summary>
		private static bool ExecuteRegExpWithTimeout(Regex regex, string text)
		{
			if (text == null)
			{
				return false;
			}

			bool isMatch = false;
			var task = Task.Factory.StartNew(() => isMatch = regex.IsMatch(text));
			// On timeout the exception is thrown to SatisfiesQuery, which logs it and aborts the
			// whole search.
			if (!task.Wait(30000))
			{
				throw new RegexTimeoutException();
			}
			return isMatch;
		}

		/// <summary>
		/// Tests whether the attribute's text appears among the values of one column of a data
		/// table stored as a workspace attribute. A missing specification, a non-table value or an
		/// unknown column gives a matcher that never matches.
		/// </summary>
		private MatchDelegate MatchInTableColumn(Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>> hashes, DynamicAttributeId dynamicAttributeId, AttributeIdAndColumnName columnSpecification)
		{
			if (columnSpecification == null)
			{
				return delegate
				{
					return false;
				};
			}
			var table = useOriginalAttributeValues
				? product.Workspace.GetOriginalAttributeValue(columnSpecification.AttributeId) as DataTable
				: product.Workspace.GetAttributeValue(columnSpecification.AttributeId) as DataTable;

			if (table == null)
			{
				return delegate
				{
					return false;
				};
			}

			string column = columnSpecification.ColumnName;
			if (!table.Columns.Contains(column))
			{
				return delegate
				{
					return false;
				};
			}

			Dictionary<string, bool> hash;
			// The set of column values is built once per column specification and kept in the
			// dictionary shared by the whole evaluated query. Interpreted tokens rebuild their
			// matcher for each object, and the cache spares them rescanning the table every time.
			hashes.TryGetValue(columnSpecification, out hash);
			if (hash == null)
			{
				hash = new Dictionary<string, bool>();
				foreach (DataRow row in table.Rows)
				{
					// Keys are each cell's ToString text, so duplicate cells collapse into one
					// entry and a DBNull cell contributes the empty string; the comparison is
					// exact and case-sensitive.
					hash[row[column].ToString()] = true;
				}
				hashes.Add(columnSpecification, hash);
			}

			return useOriginalAttributeValues
				? new MatchDelegate(dynamicObject =>
				{
					var text = dynamicObject.GetOriginalAttributeValueAsText(dynamicAttributeId);
					return text != null && hash.ContainsKey(text);
				})
				: new MatchDelegate(dynamicObject =>
				{
					var text = dynamicObject.GetAttributeValueAsText(dynamicAttributeId);
					return text != null && hash.ContainsKey(text);
				}
			);
		}

		/// <summary>
		/// Picks the current or original value reader once, when the matcher is built, rather than
		/// on every object.
		/// </summary>
		private MatchDelegate GetObjectCompare(DynamicAttributeId dynamicAttributeId, Type dataType, Func<object, bool> compare)
		{
			return useOriginalAttributeValues
				? new MatchDelegate(dynamicObject => ObjectCompareOriginalValue(dynamicObject, dynamicAttributeId, dataType, compare))
				: new MatchDelegate(dynamicObject => ObjectCompare(dynamicObject, dynamicAttributeId, dataType, compare));
		}

		private bool ObjectCompare(IDynamicObject dynamicObject, DynamicAttributeId dynamicAttributeId, Type dataType, Func<object, bool> compare)
		{
			var value = dynamicObject.GetAttributeValue(dynamicAttributeId);
			// The stored value's runtime type must equal dataType exactly. For example, a boxed
			// int in an attribute declared as long fails here instead of throwing in the cast
			// inside compare.
			if (value == null || value.GetType() != dataType)
			{
				return false;
			}
			return compare(value);
		}

		private bool ObjectCompareOriginalValue(IDynamicObject dynamicObject, DynamicAttributeId dynamicAttributeId, Type dataType, Func<object, bool> compare)
		{
			var value = dynamicObject.GetOriginalAttributeValue(dynamicAttributeId);
			if (value == null || value.GetType() != dataType)
			{
				return false;
			}
			return compare(value);
		}

		/// <summary>
		/// Wraps a text predicate so that it reads the attribute's text form, current or original
		/// according to the searcher option.
		/// </summary>
		private MatchDelegate GetStringCompare(DynamicAttributeId dynamicAttributeId, Func<string, bool> compare)
		{
			return useOriginalAttributeValues
				? new MatchDelegate(dynamicObject => StringCompareOriginalValue(dynamicObject, dynamicAttributeId, compare))
				: new MatchDelegate(dynamicObject => StringCompare(dynamicObject, dynamicAttributeId, compare));
		}

		private bool StringCompare(IDynamicObject dynamicObject, DynamicAttributeId dynamicAttributeId, Func<string, bool> compare)
		{
			var value = dynamicObject.GetAttributeValueAsText(dynamicAttributeId);
			// A null text value never matches, so the predicates passed in can assume a non-null
			// string.
			if (value == null || value.GetType() != typeof(string))
			{
				return false;
			}
			return compare(value);
		}

		private bool StringCompareOriginalValue(IDynamicObject dynamicObject, DynamicAttributeId dynamicAttributeId, Func<string, bool> compare)
		{
			var value = dynamicObject.GetOriginalAttributeValueAsText(dynamicAttributeId);
			if (value == null || value.GetType() != typeof(string))
			{
				return false;
			}
			return compare(value);
		}

		/// <summary>
		/// Supplies attribute text to the query expression parser and interpreter, honouring the
		/// original-values option; a null context yields null.
		/// </summary>
		private string GetAttributeValue(IDynamicObject context, DynamicAttributeId attributeId)
		{
			if (context == null)
			{
				return null;
			}
			return useOriginalAttributeValues
				? context.GetOriginalAttributeValueAsText(attributeId)
				: context.GetAttributeValueAsText(attributeId);
		}
		#endregion Matching

		#region Evaluated Query Token Objects
		[Obfuscation(Exclude = true)]
		private class EvaluatedQueryExpression
		{
			private readonly List<List<EvaluatedQueryToken>> unions = new List<List<EvaluatedQueryToken>>();
			private readonly Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>> columnHashes = new Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>>();

			public EvaluatedQueryExpression(QueryExpression query, ProductSearcher productSearcher)
			{
				// The parser gets an optimizer built on the same callbacks as the interpreter, so
				// expressions are resolved against this product and its attribute accessor.
				var parser = new QueryJsParser(new QueryJsOptimizer(
					(id, name) => StandardDynamicObjectTypes.GetAttributeIdByAttributeName(id, name),
					(d, a) => productSearcher.GetAttributeValue(d, a),
					id => productSearcher.product.GetTopLevelObject(id),
					id => productSearcher.product.GetDynamicObjectCollectionForEditingSession(id),
					id => QueryJsHelpers.GetAttributeNames(id),
					null)); // no local variables are allowed inside queries
				foreach (List<QueryToken> tokens in query.Tokens)
				{
					var union = new List<EvaluatedQueryToken>(tokens.Count);
					unions.Add(union);
					// ReSharper disable once CoVariantArrayConversion
					union.AddRange(tokens.Select(token =>
					{
						string searchText = token.SearchText;
						// Only text starting with "{{{" and ending with "}}}" is treated as an
						// expression; a parse failure falls through to an ordinary token that
						// matches on the raw text, braces included.
						if (searchText != null && searchText.StartsWith("{{{") && searchText.EndsWith("}}}"))
						{
							try
							{
								QueryJsAstNode node = parser.Parse(searchText);
								return (EvaluatedQueryToken)new EvaluatedInterpretedQueryToken(productSearcher, columnHashes, token, node);
							}
							catch (QueryJsException)
							{
								// fall through
							}
						}

						// Simple tokens build their matcher once, here, so any regex compilation
						// or table lookup happens at query construction.
						MatchDelegate matchFunction = productSearcher.GetMatchingFunction(columnHashes, token, searchText);
						return new EvaluatedSimpleQueryToken(token, matchFunction);
					}));
				}
			}

			/// <summary>
			/// Exposes the inner lists directly rather than copies.
			/// </summary>
			public IEnumerable<List<EvaluatedQueryToken>> Tokens
			{
				get
				{
					return unions;
				}
			}
		}

		[Obfuscation(Exclude = true)]
		private abstract class EvaluatedQueryToken
		{
			private static readonly DynamicObjectTypeId OccurrenceObjectTypeId = StandardDynamicObjectTypes.OccurrenceType.Id;
			private static readonly DynamicObjectTypeId ComponentOccurrenceObjectTypeId = StandardDynamicObjectTypes.ComponentOccurrenceType.Id;
			private static readonly DynamicObjectTypeId ComponentObjectTypeId = StandardDynamicObjectTypes.ComponentType.Id;
			private static readonly DynamicObjectTypeId InstanceObjectTypeId = StandardDynamicObjectTypes.InstanceType.Id;
			private static readonly DynamicObjectTypeId GdtObjectTypeId = StandardDynamicObjectTypes.GdtType.Id;
			private static readonly DynamicObjectTypeId SupplementalGeometryTypeId = StandardDynamicObjectTypes.SupplementalGeometryType.Id;
			private static readonly DynamicObjectTypeId ViewObjectTypeId = StandardDynamicObjectTypes.ViewType.Id;
			private readonly DynamicObjectTypeId objectTypeId;

			protected EvaluatedQueryToken(QueryToken token)
			{
				objectTypeId = token.ObjectTypeId;
				Not = token.Not;
				Relationship = token.Relationship;
			}

			/// <summary>
			/// Does nothing for simple tokens; only interpreted tokens need the object being
			/// tested.
			/// </summary>
			public virtual void SetContext(IDynamicObject value)
			{

			}

			public bool Not { get; }

			public QueryRelationship Relationship { get; }

			public IDynamicObject GetSourceObject(IDynamicObjectWithHierarchy obj)
			{
				return GetSourceObject(objectTypeId, obj);
			}
			
			/// <summary>
			/// Maps a candidate to the object that the token's type refers to. A direct type match
			/// or a generic occurrence token returns the candidate itself. Component, GD&amp;T,
			/// displayable-child and view occurrences expose their underlying component, instance,
			/// GD&amp;T, geometry or view. Any other pairing gives null, which fails the token.
			/// </summary>
			private static IDynamicObject GetSourceObject(DynamicObjectTypeId objectTypeId, IDynamicObjectWithHierarchy obj)
			{
				if (objectTypeId == obj.ObjectType.Id)
				{
					return obj;
				}
				// A token typed for occurrences accepts any ICadOccurrence, whatever its concrete
				// type.
				if (objectTypeId == OccurrenceObjectTypeId && obj is ICadOccurrence)
				{
					return obj;
				}
				ICadComponentOccurrence occurrence = obj as ICadComponentOccurrence;
				if (occurrence != null)
				{
					if (objectTypeId == ComponentOccurrenceObjectTypeId)
					{
						return occurrence;
					}
					if (objectTypeId == ComponentObjectTypeId)
					{
						return occurrence.DagComponent;
					}
					if (objectTypeId == InstanceObjectTypeId)
					{
						return occurrence.Instance;
					}
					return null;
				}
				ICadGdtOccurrence gdtOccurrence = obj as ICadGdtOccurrence;
				if (gdtOccurrence != null)
				{
					if (objectTypeId == GdtObjectTypeId)
					{
						return gdtOccurrence.Gdt;
					}
					return null;
				}
				ICadDisplayableChildOccurrence dispOccurrence = obj as ICadDisplayableChildOccurrence;
				if (dispOccurrence != null)
				{
					if (objectTypeId == SupplementalGeometryTypeId)
					{
						return dispOccurrence.DisplayableChild;
					}
					return null;
				}
				ICadViewOccurrence viewOccurrence = obj as ICadViewOccurrence;
				if (viewOccurrence != null)
				{
					if (objectTypeId == ViewObjectTypeId)
					{
						return viewOccurrence.View;
					}
					return null;
				}
				return null;
			}

			public abstract MatchDelegate MatchFunction { get; }
		}

		[Obfuscation(Exclude = true)]
		private class EvaluatedInterpretedQueryToken : EvaluatedQueryToken
		{
			private readonly ProductSearcher productSearcher;
			private readonly Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>> columnHashes;
			private readonly QueryJsAstNode statement;
			private readonly QueryJsInterpreter interpreter;
			private readonly QueryToken token;
			public EvaluatedInterpretedQueryToken(ProductSearcher productSearcher, Dictionary<AttributeIdAndColumnName, Dictionary<string, bool>> columnHashes, QueryToken token, QueryJsAstNode statement) : base(token)
			{
				this.token = token;
				this.productSearcher = productSearcher;
				this.columnHashes = columnHashes;
				this.statement = statement;

				interpreter = new QueryJsInterpreter(
					(id, name) => StandardDynamicObjectTypes.GetAttributeIdByAttributeName(id, name),
					(d, a) => productSearcher.GetAttributeValue(d, a),
					null,
					id => productSearcher.product.GetTopLevelObject(id),
					id => productSearcher.product.GetDynamicObjectCollectionForEditingSession(id),
					id => QueryJsHelpers.GetAttributeNames(id), 
					null); // no local variables are allowed inside queries

				// Restricts the expression result to string, so the cast in MatchFunction receives
				// text.
				interpreter.SetAllowedReturnTypes(typeof(string));
			}

			public override void SetContext(IDynamicObject value)
			{
				interpreter.ObjectContext = value;
			}

			/// <summary>
			/// Every read interprets the statement against the context set by SetContext and builds
			/// a new matcher, so it must be read after SetContext and once per object. An
			/// expression error leaves the text null, which makes Equals an IsNull test and the
			/// text operators never match.
			/// </summary>
			public override MatchDelegate MatchFunction
			{
				get
				{
					string searchText = null;
					try
					{
						searchText = (string) interpreter.Interpret(statement);
					}
					catch (QueryJsException)
					{
						// leave null
					}
					return productSearcher.GetMatchingFunction(columnHashes, token, searchText);
				}
			}
		}

		[Obfuscation(Exclude = true)]
		private class EvaluatedSimpleQueryToken : EvaluatedQueryToken
		{
			public EvaluatedSimpleQueryToken(QueryToken token, MatchDelegate matchFunction) : base(token)
			{
				MatchFunction = matchFunction;
			}

			public override MatchDelegate MatchFunction { get; }
		}
		#endregion Evaluated Query Token Objects
	}
}
