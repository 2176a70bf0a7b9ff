/*
 * Walks a query expression tree to find which object types it reads, so the caller can pick one
 * collection type for the query. Every visit returns an empty string, because nothing is computed
 * here; only the types that get recorded matter. Attribute reads, nested object lookups and
 * generic item contexts record a type. Callback-based branches and lambdas are invoked so that
 * whatever they visit is recorded too. DetectObjectType then reduces the recorded set to a single
 * type using a fixed order of preference.
 */
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;

namespace Selmevex.Core.Component.Cad.Implementation.Documents {
	public class QueryJsObjectCollectionSearchVisitor : IQueryJsAstNodeVisitor {
		/// <summary>
		/// Used as a set: the value is always true, and a type seen more than once is kept only
		/// once.
		/// </summary>
		private readonly Dictionary<DynamicObjectTypeId, bool> foundObjectTypes = new Dictionary<DynamicObjectTypeId, bool>();

		/// <summary>
		/// Uses a fresh visitor for each call, so types from earlier trees never leak in. One
		/// recorded type is returned as it is. With several, the preference is Occurrence, then
		/// ComponentOccurrence, then Instance; for example, {Instance, Occurrence} gives
		/// Occurrence. No recorded types, or several types that include none of those three, gives
		/// InvalidId.
		/// </summary>
		public static DynamicObjectTypeId DetectObjectType(QueryJsAstNode ast) {
			var visitor = new QueryJsObjectCollectionSearchVisitor();
			ast.Accept(visitor);
			if (visitor.FoundObjectTypesCount == 1) {
				// With exactly one key, dictionary enumeration order cannot affect which type is
				// returned.
				return visitor.FoundObjectTypes.First();
			}
			if (visitor.FoundObjectTypesCount > 1) {
				if (visitor.FoundObjectTypes.Contains(StandardDynamicObjectTypes.OccurrenceType.Id)) {
					return StandardDynamicObjectTypes.OccurrenceType.Id;
				}
				if (visitor.FoundObjectTypes.Contains(StandardDynamicObjectTypes.ComponentOccurrenceType.Id)) {
					return StandardDynamicObjectTypes.ComponentOccurrenceType.Id;
				}
				if (visitor.FoundObjectTypes.Contains(StandardDynamicObjectTypes.InstanceType.Id)) {
					return StandardDynamicObjectTypes.InstanceType.Id;
				}
			}
			return DynamicObjectTypeId.InvalidId;
		}

		public IEnumerable<DynamicObjectTypeId> FoundObjectTypes { get { return foundObjectTypes.Keys; } }
		public int FoundObjectTypesCount { get { return foundObjectTypes.Count; } }

		public object VisitGetAttributeValue(int sourceIndex, DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId, bool isTopLevel) {
			// The workspace type is never recorded, so workspace attributes alone yield InvalidId.
			if ((objectTypeId != StandardDynamicObjectTypes.WorkspaceType.Id)) {
				foundObjectTypes[objectTypeId] = true;
			}
			return "";
		}

		public object VisitGenericItemObjectContext(int sourceIndex) {
			// CustomCollection is returned only when it is the sole recorded type, because it is
			// not in the preference list.
			foundObjectTypes[DynamicObjectTypeId.CustomCollection] = true;
			return "";
		}

		public object VisitToUpperCase(int sourceIndex, object subject) {
			return "";
		}

		public object VisitToLowerCase(int sourceIndex, object subject) {
			return "";
		}

		public object VisitGrayScale(int sourceIndex, object subject) {
			return "";
		}

		public object VisitResize(int sourceIndex, object subject, object width, object height) {
			return "";
		}

		public object VisitIncludes(int sourceIndex, object subject, object searchString, object position) {
			return "";
		}

		public object VisitGetAnnotationImage(int sourceIndex, object subject) {
			return "";
		}

		public object VisitTreeToTable(int sourceIndex, object subject) {
			return "";
		}

		public object VisitConcat(int sourceIndex, object subject, object arg0) {
			return "";
		}

		public object VisitReplace(int sourceIndex, object subject, object arg0, System.Func<object> getArg1, string[] parameterNames) {
			// The result is discarded; the call is made only so that whatever the deferred
			// argument visits still happens.
			var arg1 = getArg1.Invoke();
			return "";
		}

		public object VisitSubstring(int sourceIndex, object subject, object arg0, object arg1) {
			return "";
		}

		public object VisitGetDynamicObjects(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId) {
			return "";
		}

		public object VisitGetAttributeNames(int sourceIndex, DynamicObjectTypeId objectTypeId) {
			return "";
		}

		public object VisitGetDynamicObject(int sourceIndex, DynamicObjectTypeId objectTypeId, bool isTop) {
			// A top-level lookup returns before recording anything, so only nested lookups count.
			if (isTop) {
				return "";
			}
			// The workspace type is excluded here for the same reason as in
			// VisitGetAttributeValue.
			if (objectTypeId != StandardDynamicObjectTypes.WorkspaceType.Id) {
				foundObjectTypes[objectTypeId] = true;
			}
			return "";
		}

		public object VisitNull(int sourceIndex) {
			return "";
		}

		public object VisitNumber(int sourceIndex, double number) {
			return "";
		}

		public object VisitString(int sourceIndex, string text) {
			return "";
		}

		public object VisitBoolean(int sourceIndex, bool value) 
		{
			return "";
		}

		public object VisitObject(int sourceIndex, object value) {
			return "";
		}

		public object VisitEmptyStatement(int sourceIndex) {
			return "";
		}

		public object VisitUndefined(int sourceIndex, QueryJsLiteralUndefined queryJsLiteralUndefined) {
			return "";
		}

		public object VisitArray(int sourceIndex, object[] arrayItems) {
			return "";
		}

		public object VisitRegExp(int sourceIndex, QueryJsRuntimeRegEx runtimeRegex, QueryJsRegExp regExpNode) {
			return "";
		}

		public object VisitExec(int sourceIndex, object subject, object arg) {
			return "";
		}

		public object VisitPlus(int sourceIndex, object lhs, object rhs) {
			return "";
		}

		public object VisitSubtract(int sourceIndex, object lhs, object rhs) {
			return "";
		}

		public object VisitMultiply(int sourceIndex, object lhs, object rhs) {
			return "";
		}

		public object VisitDivide(int sourceIndex, object lhs, object rhs) {
			return "";
		}

		public object VisitToString(int sourceIndex, object subject) {
			return "";
		}

		public object VisitToFixed(int sourceIndex, object subject, object fractionDigits) {
			return "";
		}

		public object VisitGroup(int sourceIndex, object group) {
			return "";
		}

		public object VisitGetImage(int sourceIndex, object subject, object width, object height, object backgroundRed, object backgroundGreen, object backgroundBlue) {
			return "";
		}

		public object VisitBuiltInVariable(int sourceIndex, string variableName) {
			return "";
		}

		public object VisitEquals(int sourceIndex, object lhs, object rhs) {
			return "";
		}

		public object VisitStrictEquals(int sourceIndex, object lhs, object rhs) {
			return "";
		}

		public object VisitNotEquals(int sourceIndex, object lhs, object rhs) {
			return "";
		}

		public object VisitStrictNotEquals(int sourceIndex, object lhs, object rhs) {
			return "";
		}

		/// <summary>
		/// Both branches are invoked regardless of the condition, so types read in either branch
		/// are recorded.
		/// </summary>
		public object VisitConditionalOperator(int sourceIndex, object condition, System.Func<object> getAssignmentTrue, System.Func<object> getAssignmentFalse, QueryJsConditionalOperator originalNode) {
			getAssignmentTrue.Invoke();
			getAssignmentFalse.Invoke();
			return "";
		}

		public object VisitLogicalNotOperator(int sourceIndex, object expression) {
			return "";
		}

		/// <summary>
		/// The right-hand side is always invoked, with no short-circuit, so its reads are recorded
		/// even when evaluation would skip it.
		/// </summary>
		public object VisitLogicalAnd(int sourceIndex, object lhs, System.Func<object> getRhsFunc) {
			getRhsFunc.Invoke();
			return "";
		}

		/// <summary>
		/// Same as VisitLogicalAnd: the right-hand side is invoked unconditionally.
		/// </summary>
		public object VisitLogicalOr(int sourceIndex, object lhs, System.Func<object> getRhsFunc) {
			getRhsFunc.Invoke();
			return "";
		}

		public object VisitLessThan(int sourceIndex, object lhs, object rhs) {
			return "";
		}

		public object VisitGreaterThan(int sourceIndex, object lhs, object rhs) {
			return "";
		}

		public object VisitGreaterThanOrEqual(int sourceIndex, object lhs, object rhs) {
			return "";
		}

		public object VisitLessThanOrEqual(int sourceIndex, object lhs, object rhs) {
			return "";
		}

		public object VisitGetPropertyValue(int sourceIndex, object subject, object propertyName) {
			return "";
		}

		public object VisitFollowObjectReference(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId) {
			return "";
		}

		public object VisitThrow(int sourceIndex, object message) {
			return "";
		}

		public object VisitVariable(int sourceIndex, string name) {
			return "";
		}

		/// <summary>
		/// The lambda body is invoked once, with no items, only so that the reads inside it are
		/// recorded; the subject collection itself is not iterated.
		/// </summary>
		public object VisitMap(int sourceIndex, string[] parameterNames, object subject, System.Func<object> userFunction) {
			userFunction.Invoke();
			return "";
		}

		/// <summary>
		/// As with VisitMap, the reducer is invoked once only so that its reads are recorded.
		/// </summary>
		public object VisitReduce(int sourceIndex, string[] parameterNames, object subject, object initialValue, System.Func<object> userFunction) {
			userFunction.Invoke();
			return "";
		}

		/// <summary>
		/// As with VisitMap, the predicate is invoked once only so that its reads are recorded.
		/// </summary>
		public object VisitFilter(int sourceIndex, string[] parameterNames, object subject, System.Func<object> userFunction) {
			userFunction.Invoke();
			return "";
		}

		public object VisitReverse(int sourceIndex, object subject) {
			return "";
		}

		/// <summary>
		/// The comparer is invoked once only so that its reads are recorded; no sorting happens.
		/// </summary>
		public object VisitSort(int sourceIndex, string[] parameterNames, object subject, System.Func<object> compareFunction) {
			compareFunction.Invoke();
			return "";
		}

		public object VisitGetRows(int sourceIndex, object subject) {
			return "";
		}

		/// <summary>
		/// As with VisitFilter, the predicate is invoked once only so that its reads are recorded.
		/// </summary>
		public object VisitFindIndex(int sourceIndex, string[] parameterNames, object subject, System.Func<object> userFunction) {
			userFunction.Invoke();
			return "";
		}
	}
}
