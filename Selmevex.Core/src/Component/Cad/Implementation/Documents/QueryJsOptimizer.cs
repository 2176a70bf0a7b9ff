/*
 * Rebuilds a QueryJs syntax tree as a visitor, folding subtrees whose operands are already literal
 * nodes into new literal nodes by running them through a private interpreter. Each Visit method
 * receives its operands as Objects, casts them back to QueryJsAstNode, and builds the matching
 * node. Where the operands are literals, it interprets that node at once and returns the literal
 * result instead. Top-level attribute values, attribute name lists and top-level object
 * collections are also read eagerly through the caller's delegates. Attribute names that fail to
 * resolve are collected as messages in the warnings dictionary and exposed through Warning, which
 * is never cleared between Optimize calls.
 */
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
	/// <summary>
	/// Every Visit method returns a replacement node, either a literal produced by the interpreter
	/// or a freshly built node that keeps the visited operands in place of the old ones.
	/// </summary>
	public class QueryJsOptimizer : IQueryJsAstNodeVisitor
	{
		#region Fields

		/// <summary>
		/// Used by GetAttributeId to resolve property names on dynamic objects while optimizing;
		/// the same delegate is also handed to the interpreter.
		/// </summary>
		private readonly Func<DynamicObjectTypeId, String, DynamicAttributeId> getAttributeIdFunc;
		/// <summary>
		/// Evaluates constant subtrees during optimization, so every folded literal reflects
		/// document data as read at optimization time, not when the optimized tree is later run.
		/// </summary>
		private readonly QueryJsInterpreter interpreter;

		/// <summary>
		/// Used as a set of warning messages: the key is the message, the value is always true, and
		/// a repeated message collapses into one entry.
		/// </summary>
		private readonly Dictionary<String, Boolean> warnings = new Dictionary<String, Boolean>();

		#endregion

		#region Construction

		public QueryJsOptimizer(Func<DynamicObjectTypeId, String, DynamicAttributeId> getAttributeIdFunc, Func<IDynamicObject, DynamicAttributeId, Object> getAttributeValue, Func<DynamicObjectTypeId, IDynamicObject> getTopLevelObjectFunc, Func<DynamicObjectTypeId, IEnumerable<IDynamicObject>> getObjectCollectionFunc, Func<DynamicObjectTypeId, String[]> getAttributeNamesFunc, Func<ICadGdtAnnotation, Bitmap> generateAnnotationImageFunc)
		{
			this.getAttributeIdFunc = getAttributeIdFunc;

			// The caller's delegates are forwarded to the interpreter in order; the third argument
			// is passed as null.
			interpreter = new QueryJsInterpreter(getAttributeIdFunc, getAttributeValue, null, getTopLevelObjectFunc, getObjectCollectionFunc, getAttributeNamesFunc, generateAnnotationImageFunc);
			// Configured once here, before any Visit method calls Interpret.
			interpreter.AllowAnyReturnType();
		}

		#endregion

		#region Properties

		/// <summary>
		/// Joins all warning messages with CRLF, or returns null when none were recorded; for keys
		/// A and B the result is "A\r\nB".
		/// </summary>
		public String Warning
		{
			get
			{
				String warning = null;
				foreach (String entry in warnings.Keys)
				{
					// The null check tells the first entry apart, so the separator goes only
					// between entries and an empty dictionary still yields null rather than "".
					if (warning == null)
						warning = "";
					else if (warning.Length > 0)
						warning += "\r\n";

					warning += entry;
				}

				return warning;
			}
		}

		#endregion

		/// <summary>
		/// The cast assumes the root visit yields an AST node; each call may add to Warning, since
		/// earlier warnings are kept.
		/// </summary>
		public QueryJsAstNode Optimize(QueryJsAstNode ast)
		{
			return (QueryJsAstNode)ast.Accept(this);
		}

		public Object VisitGetDynamicObject(Int32 sourceIndex, DynamicObjectTypeId objectTypeId, Boolean isTop)
		{
			return new QueryJsGetDynamicObject(sourceIndex, objectTypeId, isTop);
		}

		public Object VisitConcat(int sourceIndex, object subject, object arg0)
		{
			return new QueryJsConcatFunction(sourceIndex, (QueryJsAstNode)subject, new List<QueryJsAstNode> { (QueryJsAstNode)arg0 });
		}

		/// <summary>
		/// The replacement argument is supplied lazily and is produced here before the node is
		/// built, so it is always visited.
		/// </summary>
		public Object VisitReplace(Int32 sourceIndex, Object subject, Object arg0, Func<Object> getArg1, String[] parameterNames)
		{
			QueryJsAstNode arg1 = (QueryJsAstNode)getArg1();

			QueryJsReplaceFunction replaceFunction = new QueryJsReplaceFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)arg0, arg1, parameterNames);

			// Folds only when the subject and the replacement are literal strings and the pattern
			// is a literal string or a regex already compiled by VisitRegExp; a function
			// replacement is not a literal string, so it stays unfolded.
			if (subject is QueryJsLiteralString && 
				(arg0 is QueryJsLiteralString || arg0 is QueryJsCompiledRegExp) && 
				arg1 is QueryJsLiteralString)
			{
				return InterpretWithLiteralStringResult(sourceIndex, replaceFunction);
			}

			return replaceFunction;
		}

		public Object VisitSubstring(Int32 sourceIndex, Object subject, Object arg0, Object arg1)
		{
			return new QueryJsSubstringFunction(sourceIndex, (QueryJsAstNode)subject, new List<QueryJsAstNode> { (QueryJsAstNode)arg0, (QueryJsAstNode)arg1 });
		}

		/// <summary>
		/// Returns InvalidId unchanged after recording a warning, so callers must check the result
		/// themselves; the same missing name reported twice yields one warning.
		/// </summary>
		private DynamicAttributeId GetAttributeId(DynamicObjectTypeId objectTypeId, QueryJsLiteralString attributeNameLiteral)
		{
			DynamicAttributeId attributeId = getAttributeIdFunc(objectTypeId, attributeNameLiteral.Text);
			if (attributeId == DynamicAttributeId.InvalidId)
				warnings["The " + objectTypeId.DebugName + " attribute named '" + attributeNameLiteral.Text + "' does not exist."] = true;

			return attributeId;
		}

		/// <summary>
		/// With a null subject or a top-level object subject, the collection is read now and the
		/// node is replaced by an array of object literals; any other subject keeps the call for
		/// run time.
		/// </summary>
		public Object VisitGetDynamicObjects(Int32 sourceIndex, Object subject, DynamicObjectTypeId objectTypeId)
		{
			QueryJsGetDynamicObjectsFunction getDynamicObjectsFunction = new QueryJsGetDynamicObjectsFunction(sourceIndex, objectTypeId, (QueryJsAstNode)subject);

			// Only eagerly interpret if subject is top or null.
			QueryJsGetDynamicObject subjectToCheck = subject as QueryJsGetDynamicObject;
			if (subject == null || (subjectToCheck != null && subjectToCheck.IsTop))
			{
				// The interpreter result is cast to Object[], so a result of another type throws
				// here; each element is wrapped with the call's source index.
				IEnumerable<QueryJsLiteral> result = ((Object[])interpreter.Interpret(getDynamicObjectsFunction)).Select(item => { return new QueryJsLiteralObject(sourceIndex, item); });
				return new QueryJsLiteralArray(sourceIndex, result.ToArray());
			}

			return getDynamicObjectsFunction;
		}

		/// <summary>
		/// Always folded, because the node depends only on the type id; the interpreter's String[]
		/// is turned into an array of string literals.
		/// </summary>
		public Object VisitGetAttributeNames(Int32 sourceIndex, DynamicObjectTypeId objectTypeId)
		{
			QueryJsGetAttributeNamesFunction getAttributeNamesFunction = new QueryJsGetAttributeNamesFunction(sourceIndex, objectTypeId);

			IEnumerable<QueryJsLiteral> result = ((String[])interpreter.Interpret(getAttributeNamesFunction)).Select(item => { return new QueryJsLiteralString(sourceIndex, item); });
			return new QueryJsLiteralArray(sourceIndex, result.ToArray());

		}

		/// <summary>
		/// Top-level attribute values are read and turned into a literal now; attributes of other
		/// objects remain a runtime lookup.
		/// </summary>
		public Object VisitGetAttributeValue(Int32 sourceIndex, DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId, Boolean isTopLevel)
		{
			QueryJsGetAttributeValue queryJsGetAttributeValue = new QueryJsGetAttributeValue(sourceIndex, objectTypeId, attributeId, isTopLevel);

			// Only eagerly interpret if isTopLevel.
			if (isTopLevel)
				return InterpretWithLiteralResult(sourceIndex, queryJsGetAttributeValue);

			return queryJsGetAttributeValue;
		}

		public Object VisitNull(Int32 sourceIndex)
		{
			return new QueryJsLiteralNull(sourceIndex);
		}

		public Object VisitNumber(Int32 sourceIndex, Double number)
		{
			return new QueryJsLiteralNumber(sourceIndex, number);
		}

		public Object VisitString(Int32 sourceIndex, String text)
		{
			return new QueryJsLiteralString(sourceIndex, text);
		}

		public Object VisitBoolean(Int32 sourceIndex, Boolean value)
		{
			return new QueryJsLiteralBoolean(sourceIndex, value);
		}

		public Object VisitObject(Int32 sourceIndex, Object value)
		{
			return new QueryJsLiteralObject(sourceIndex, value);
		}

		public Object VisitEmptyStatement(Int32 sourceIndex)
		{
			return new QueryJsEmptyStatement(sourceIndex);
		}

		/// <summary>
		/// The existing undefined literal is handed back as is, not rebuilt.
		/// </summary>
		public Object VisitUndefined(Int32 sourceIndex, QueryJsLiteralUndefined queryJsLiteralUndefined)
		{
			return queryJsLiteralUndefined;
		}

		/// <summary>
		/// Every item must already be a literal node, since Cast throws InvalidCastException on any
		/// other item; an array with non-literal items is not handled here.
		/// </summary>
		public Object VisitArray(Int32 sourceIndex, Object[] arrayItems)
		{
			return new QueryJsLiteralArray(sourceIndex, arrayItems.Cast<QueryJsLiteral>().ToArray());
		}

		/// <summary>
		/// Only a dynamic regex whose pattern and modifiers are both literal strings is compiled
		/// now; any other regex node is returned unchanged.
		/// </summary>
		public Object VisitRegExp(Int32 sourceIndex, QueryJsRuntimeRegEx runtimeRegex, QueryJsRegExp regExpNode)
		{
			// Optimize if possible.
			QueryJsDynamicRegExp dynamicRegExp = regExpNode as QueryJsDynamicRegExp;
			if (dynamicRegExp != null)
			{
				QueryJsAstNode patternNode = dynamicRegExp.PatternNode;
				QueryJsAstNode modifiersNode = dynamicRegExp.ModifiersNode;
				if (patternNode is QueryJsLiteralString && modifiersNode is QueryJsLiteralString)
				{
					// Interpreting a string literal yields its text, which becomes the pattern or
					// modifier string of the compiled regex.
					String pattern = InterpretWithLiteralStringResult(patternNode.SourceIndex, patternNode).Text;
					String modifiers = InterpretWithLiteralStringResult(modifiersNode.SourceIndex, modifiersNode).Text;
					return new QueryJsCompiledRegExp(sourceIndex, pattern, modifiers);
				}
			}

			// Return original node if not optimizing.
			return regExpNode;
		}

		/// <summary>
		/// The subject is cast to QueryJsRegExp, so it must be a regex node, such as a compiled
		/// regex from VisitRegExp.
		/// </summary>
		public object VisitExec(Int32 sourceIndex, Object subject, Object arg)
		{
			return new QueryJsExecFunction(sourceIndex, (QueryJsRegExp)subject, (QueryJsAstNode)arg);
		}

		/// <summary>
		/// Two numbers fold to a number literal, for example 1 + 2 becomes 3; a string paired with
		/// a number or string in either order folds to a string literal, and any other pair, such
		/// as booleans or null, stays an operator node.
		/// </summary>
		public Object VisitPlus(Int32 sourceIndex, Object lhs, Object rhs)
		{
			QueryJsPlusOperator plusOperator = new QueryJsPlusOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
			if (plusOperator.Lhs is QueryJsLiteralNumber && plusOperator.Rhs is QueryJsLiteralNumber)
				return InterpretWithLiteralNumberResult(sourceIndex, plusOperator);

			if (plusOperator.Lhs is QueryJsLiteralString && (plusOperator.Rhs is QueryJsLiteralNumber || plusOperator.Rhs is QueryJsLiteralString))
				return InterpretWithLiteralStringResult(sourceIndex, plusOperator);

			if (plusOperator.Lhs is QueryJsLiteralNumber && plusOperator.Rhs is QueryJsLiteralString)
				return InterpretWithLiteralStringResult(sourceIndex, plusOperator);

			return plusOperator;
		}

		/// <summary>
		/// Subtraction folds only when both operands are number literals, such as 5 - 2 becoming 3.
		/// </summary>
		public Object VisitSubtract(Int32 sourceIndex, Object lhs, Object rhs)
		{
			QueryJsSubtractionOperator subtractionOperator = new QueryJsSubtractionOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
			if (subtractionOperator.Lhs is QueryJsLiteralNumber && subtractionOperator.Rhs is QueryJsLiteralNumber)
				return InterpretWithLiteralNumberResult(sourceIndex, subtractionOperator);

			return subtractionOperator;
		}

		public Object VisitMultiply(Int32 sourceIndex, Object lhs, Object rhs)
		{
			QueryJsMultiplicationOperator multiplicationOperator = new QueryJsMultiplicationOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
			// Like subtraction, multiplication folds only for two number literals.
			if (multiplicationOperator.Lhs is QueryJsLiteralNumber && multiplicationOperator.Rhs is QueryJsLiteralNumber)
				return InterpretWithLiteralNumberResult(sourceIndex, multiplicationOperator);

			return multiplicationOperator;
		}

		public Object VisitDivide(Int32 sourceIndex, Object lhs, Object rhs)
		{
			QueryJsDivisionOperator divisionOperator = new QueryJsDivisionOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
			// Division folds only for two number literals; the number the interpreter returns for
			// a zero divisor becomes the literal.
			if (divisionOperator.Lhs is QueryJsLiteralNumber && divisionOperator.Rhs is QueryJsLiteralNumber)
				return InterpretWithLiteralNumberResult(sourceIndex, divisionOperator);

			return divisionOperator;
		}

		public Object VisitToString(int sourceIndex, object subject)
		{
			return new QueryJsToStringFunction(sourceIndex, (QueryJsAstNode)subject);
		}

		public Object VisitToFixed(int sourceIndex, object subject, object fractionDigits)
		{
			return new QueryJsToFixedFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)fractionDigits);
		}

		/// <summary>
		/// Parentheses around a literal are dropped, so (3) becomes the literal 3; any other
		/// grouped expression keeps its group node.
		/// </summary>
		public Object VisitGroup(Int32 sourceIndex, Object group)
		{
			if (group is QueryJsLiteral)
				return group;

			return new QueryJsGroup(sourceIndex, (QueryJsAstNode)group);
		}

		public Object VisitGetImage(int sourceIndex, object subject, object width, object height, object backgroundRed, object backgroundGreen, object backgroundBlue)
		{
			return new QueryJsGetImageFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)width, (QueryJsAstNode)height, (QueryJsAstNode)backgroundRed, (QueryJsAstNode)backgroundGreen, (QueryJsAstNode)backgroundBlue);
		}

		public Object VisitBuiltInVariable(Int32 sourceIndex, String variableName)
		{
			return new QueryJsBuiltInVariable(sourceIndex, variableName);
		}

		public Object VisitEquals(Int32 sourceIndex, Object lhs, Object rhs)
		{
			QueryJsEqualsOperator eqOperator = new QueryJsEqualsOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
			// Any two literals are folded, arrays and objects included; the interpreter must
			// return a Boolean or the cast in the helper throws.
			if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
				return InterpretWithLiteralBoolResult(sourceIndex, eqOperator);

			return eqOperator;
		}

		public Object VisitStrictEquals(Int32 sourceIndex, Object lhs, Object rhs)
		{
			QueryJsStrictEqualsOperator strictEqOperator = new QueryJsStrictEqualsOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
			if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
				return InterpretWithLiteralBoolResult(sourceIndex, strictEqOperator);

			return strictEqOperator;
		}

		public Object VisitNotEquals(Int32 sourceIndex, Object lhs, Object rhs)
		{
			QueryJsNotEqualsOperator neOperator = new QueryJsNotEqualsOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
			if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
				return InterpretWithLiteralBoolResult(sourceIndex, neOperator);

			return neOperator;
		}

		public Object VisitStrictNotEquals(Int32 sourceIndex, Object lhs, Object rhs)
		{
			QueryJsStrictNotEqualsOperator strictNeOperator = new QueryJsStrictNotEqualsOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
			if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
				return InterpretWithLiteralBoolResult(sourceIndex, strictNeOperator);

			return strictNeOperator;
		}

		/// <summary>
		/// Only a literal boolean condition is folded, and only the chosen branch's delegate is
		/// invoked, so the other branch is never visited; for any other condition the node passed
		/// in is returned as is.
		/// </summary>
		public Object VisitConditionalOperator(Int32 sourceIndex, Object condition, Func<Object> getAssignmentTrue, Func<Object> getAssignmentFalse, QueryJsConditionalOperator originalNode)
		{
			QueryJsLiteralBoolean boolCondition = condition as QueryJsLiteralBoolean;
			if (boolCondition != null)
			{
				if (!boolCondition.Value)
					return getAssignmentFalse();

				return getAssignmentTrue();
			}

			return originalNode;
		}

		public Object VisitLogicalNotOperator(Int32 sourceIndex, Object expression)
		{
			QueryJsLogicalNotOperator logicalNotOperator = new QueryJsLogicalNotOperator(sourceIndex, (QueryJsAstNode)expression);
			// Any literal operand is folded through the interpreter, for example !0 becomes the
			// literal true.
			if (expression is QueryJsLiteral)
				return InterpretWithLiteralBoolResult(sourceIndex, logicalNotOperator);

			return logicalNotOperator;
		}

		/// <summary>
		/// The right operand is visited first, even when a false left operand would make it
		/// unneeded.
		/// </summary>
		public Object VisitLogicalAnd(Int32 sourceIndex, Object lhs, Func<Object> getRhsFunc)
		{
			Object rhs = getRhsFunc();

			// If both are literals then return it. Return lhs if it is false, else return rhs.
			if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
			{
				Boolean bResult = interpreter.ToBoolean(interpreter.Interpret((QueryJsAstNode)lhs));
				if (!bResult)
					return lhs;

				return rhs;
			}

			return new QueryJsLogicalAndOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
		}

		public Object VisitLogicalOr(Int32 sourceIndex, Object lhs, Func<Object> getRhsFunc)
		{
			Object rhs = getRhsFunc();

			// If both are literals then return it. Return lhs if it is true, else return rhs.
			if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
			{
				Boolean bResult = interpreter.ToBoolean(interpreter.Interpret((QueryJsAstNode)lhs));
				if (bResult)
					return lhs;

				return rhs;
			}

			return new QueryJsLogicalOrOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
		}

		/// <summary>
		/// Comparisons fold any literal pair, and the result may be undefined as well as a boolean;
		/// the same holds for the three comparisons below.
		/// </summary>
		public Object VisitLessThan(Int32 sourceIndex, Object lhs, Object rhs)
		{
			QueryJsLessThanOperator ltOperator = new QueryJsLessThanOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
			if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
				return InterpretWithLiteralBoolOrUndefinedResult(sourceIndex, ltOperator);

			return ltOperator;
		}

		public Object VisitGreaterThan(Int32 sourceIndex, Object lhs, Object rhs)
		{
			QueryJsGreaterThanOperator gtOperator = new QueryJsGreaterThanOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
			if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
				return InterpretWithLiteralBoolOrUndefinedResult(sourceIndex, gtOperator);

			return gtOperator;
		}

		public Object VisitGreaterThanOrEqual(Int32 sourceIndex, Object lhs, Object rhs)
		{
			QueryJsGreaterThanOrEqualOperator gteOperator = new QueryJsGreaterThanOrEqualOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
			if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
				return InterpretWithLiteralBoolOrUndefinedResult(sourceIndex, gteOperator);

			return gteOperator;
		}

		public Object VisitLessThanOrEqual(Int32 sourceIndex, Object lhs, Object rhs)
		{
			QueryJsLessThanOrEqualOperator lteOperator = new QueryJsLessThanOrEqualOperator(sourceIndex, (QueryJsAstNode)lhs, (QueryJsAstNode)rhs);
			if (lhs is QueryJsLiteral && rhs is QueryJsLiteral)
				return InterpretWithLiteralBoolOrUndefinedResult(sourceIndex, lteOperator);

			return lteOperator;
		}

		/// <summary>
		/// A property read on a dynamic object with a literal name becomes a direct attribute
		/// access, which VisitGetAttributeValue may fold further for top-level objects.
		/// </summary>
		public Object VisitGetPropertyValue(Int32 sourceIndex, Object subject, Object propertyName)
		{
			// Check for subject of GetDynamicObject.
			QueryJsGetDynamicObject getDynamicObject = subject as QueryJsGetDynamicObject;
			if (getDynamicObject != null && propertyName is QueryJsLiteralString)
			{
				DynamicAttributeId attributeId = GetAttributeId(getDynamicObject.ObjectTypeId, (QueryJsLiteralString)propertyName);
				// An unknown name has already been recorded as a warning and falls through to the
				// generic property read below.
				if (attributeId != DynamicAttributeId.InvalidId)
					return VisitGetAttributeValue(sourceIndex, getDynamicObject.ObjectTypeId, attributeId, getDynamicObject.IsTop);
			}

			// Return a generic GetPropertyValue.
			return new QueryJsGetPropertyValue(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)propertyName);
		}

		public Object VisitFollowObjectReference(int sourceIndex, object subject, DynamicObjectTypeId objectTypeId)
		{
			return new QueryJsFollowObjectReferenceFunction(sourceIndex, (QueryJsAstNode)subject, objectTypeId);
		}

		public Object VisitThrow(Int32 sourceIndex, Object message)
		{
			return new QueryJsThrowFunction(sourceIndex, (QueryJsAstNode)message);
		}

		public Object VisitVariable(Int32 sourceIndex, String name)
		{
			return new QueryJsVariable(sourceIndex, name);
		}

		public Object VisitMap(Int32 sourceIndex, String[] parameterNames, Object subject, Func<Object> userFunction)
		{
			// The callback body is visited here, and its result becomes the per-item expression of
			// the new node; filter, reduce, sort and findIndex do the same.
			return new QueryJsMapFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)userFunction(), parameterNames);
		}

		public Object VisitReduce(Int32 sourceIndex, String[] parameterNames, Object subject, Object initialValue, Func<Object> userFunction)
		{
			return new QueryJsReduceFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)userFunction(), parameterNames, (QueryJsAstNode)initialValue);
		}

		public Object VisitFilter(Int32 sourceIndex, String[] parameterNames, Object subject, Func<Object> userFunction)
		{
			return new QueryJsFilterFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)userFunction(), parameterNames);
		}

		public Object VisitReverse(Int32 sourceIndex, Object subject)
		{
			return new QueryJsReverseFunction(sourceIndex, (QueryJsAstNode)subject);
		}

		public Object VisitSort(Int32 sourceIndex, string[] parameterNames, Object subject, Func<Object> compareFunction)
		{
			return new QueryJsSortFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode) compareFunction(), parameterNames);
		}

		public Object VisitGetRows(Int32 sourceIndex, Object subject)
		{
			return new QueryJsGetRowsFunction(sourceIndex, (QueryJsAstNode)subject);
		}

		public Object VisitGenericItemObjectContext(Int32 sourceIndex)
		{
			return new QueryJsGenericItemObjectContext(sourceIndex);
		}

		public Object VisitToUpperCase(Int32 sourceIndex, Object subject)
		{
			return new QueryJsToUpperCaseFunction(sourceIndex, (QueryJsAstNode)subject);
		}

		public Object VisitToLowerCase(Int32 sourceIndex, Object subject)
		{
			return new QueryJsToLowerCaseFunction(sourceIndex, (QueryJsAstNode)subject);
		}

		public Object VisitGrayScale(Int32 sourceIndex, Object subject)
		{
			return new QueryJsGrayScaleFunction(sourceIndex, (QueryJsAstNode)subject);
		}

		public Object VisitResize(Int32 sourceIndex, Object subject, Object width, Object height)
		{
			return new QueryJsResizeFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)width, (QueryJsAstNode)height);
		}

		public Object VisitIncludes(Int32 sourceIndex, Object subject, Object searchString, Object position)
		{
			return new QueryJsIncludesFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)searchString, (QueryJsAstNode)position);
		}

		public Object VisitGetAnnotationImage(Int32 sourceIndex, Object subject)
		{
			return new QueryJsGetAnnotationImageFunction(sourceIndex, (QueryJsAstNode)subject);
		}

		public Object VisitTreeToTable(Int32 sourceIndex, Object subject)
		{
			return new QueryJsTreeToTableFunction(sourceIndex, (QueryJsAstNode)subject);
		}

		public Object VisitFindIndex(Int32 sourceIndex, String[] parameterNames, Object subject, Func<Object> userFunction)
		{
			return new QueryJsFindIndexFunction(sourceIndex, (QueryJsAstNode)subject, (QueryJsAstNode)userFunction(), parameterNames);
		}

		#region Helpers

		/// <summary>
		/// Throws InvalidCastException if the interpreter returns anything other than a Boolean.
		/// </summary>
		private QueryJsLiteralBoolean InterpretWithLiteralBoolResult(Int32 sourceIndex, QueryJsAstNode subtree)
		{
			Boolean result = (Boolean)interpreter.Interpret(subtree);
			return new QueryJsLiteralBoolean(sourceIndex, result);
		}

		/// <summary>
		/// Unlike the Boolean helper, an undefined result is allowed and passed through; any other
		/// result raises a QueryJsException that carries the source index.
		/// </summary>
		private QueryJsLiteral InterpretWithLiteralBoolOrUndefinedResult(Int32 sourceIndex, QueryJsAstNode subtree)
		{
			Object result = interpreter.Interpret(subtree);
			if (result is Boolean)
				return new QueryJsLiteralBoolean(sourceIndex, (Boolean)result);

			QueryJsLiteralUndefined undefinedLiteral = result as QueryJsLiteralUndefined;
			if (undefinedLiteral != null)
				return undefinedLiteral;

			throw new QueryJsException(sourceIndex, "Expected boolean or undefined result at " + sourceIndex);
		}

		private QueryJsLiteralNumber InterpretWithLiteralNumberResult(Int32 sourceIndex, QueryJsAstNode subtree)
		{
			// A result that is not a Double throws InvalidCastException, even for another numeric
			// type.
			Double result = (Double)interpreter.Interpret(subtree);
			return new QueryJsLiteralNumber(sourceIndex, result);
		}

		private QueryJsLiteralString InterpretWithLiteralStringResult(Int32 sourceIndex, QueryJsAstNode subtree)
		{
			String result = (String)interpreter.Interpret(subtree);
			return new QueryJsLiteralString(sourceIndex, result);
		}

		/// <summary>
		/// Maps a runtime value to a literal by exact type: null or a null literal becomes a new
		/// null literal at this source index, undefined is reused, and String, Double, Boolean and
		/// QueryJsLiteral[] get their own literal kinds.
		/// </summary>
		QueryJsLiteral InterpretWithLiteralResult(Int32 sourceIndex, QueryJsAstNode subtree)
		{
			Object result = interpreter.Interpret(subtree);
			if (result == null)
				return new QueryJsLiteralNull(sourceIndex);

			if (result is QueryJsLiteralNull)
				return new QueryJsLiteralNull(sourceIndex);

			QueryJsLiteralUndefined resultUndefined = result as QueryJsLiteralUndefined;
			if (resultUndefined != null)
				return resultUndefined;

			// Exact type comparison means any other value, such as an Int32 or a dynamic object,
			// falls through to the object literal below.
			Type resultType = result.GetType();
			if (resultType == typeof(String))
				return new QueryJsLiteralString(sourceIndex, (String)result);

			if (resultType == typeof(Double))
				return new QueryJsLiteralNumber(sourceIndex, (Double)result);

			if (resultType == typeof(Boolean))
				return new QueryJsLiteralBoolean(sourceIndex, (Boolean)result);

			if (resultType == typeof(QueryJsLiteral[]))
				return new QueryJsLiteralArray(sourceIndex, (QueryJsLiteral[])result);

			return new QueryJsLiteralObject(sourceIndex, result);
		}

		#endregion
	}
}
