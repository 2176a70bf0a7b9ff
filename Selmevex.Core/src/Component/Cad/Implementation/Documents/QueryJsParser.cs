using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
	/// <summary>
	/// An instance keeps its position in tokenTracker between calls of its private methods, so it
	/// works on one statement at a time, and each Parse call replaces the tracker.
	/// </summary>
	public class QueryJsParser
	{
		/// <summary>
		/// Created by Parse for each statement; every private parse method reads the current token
		/// from it and advances it.
		/// </summary>
		private QueryJsParser.TokenTracker tokenTracker;
		/// <summary>
		/// Names that ParseStatement reads as an object type, which must then be followed by '.' or
		/// '['. ParseObjectType maps the three top-prefixed names to their base type, and
		/// ValidateParameterName refuses all of them as arrow parameters.
		/// </summary>
		private readonly string[] objectTypeNames = new string[] { "component", "componentInstance", "componentOccurrence", "topComponent", "topComponentInstance", "topComponentOccurrence", "gdt", "supplementalGeometry", "view", "workspace", "inspectionCharacteristic", "processStep", "entity", "document", "documentPage" };
		/// <summary>
		/// Functions callable with no subject, including at the start of a statement.
		/// TryParseFunction rejects a subject for any name here that is not also in
		/// contextualFunctionNames; 'getGdts' is in both lists, so it works with or without a
		/// subject.
		/// </summary>
		private readonly string[] nonContextualFunctionNames = new string[] { "throw", "getWorkspaceAttributeNames", "getComponentAttributeNames", "getComponentInstanceAttributeNames", "getComponentOccurrenceAttributeNames", "getEntityAttributeNames", "getGdtAttributeNames", "getViewAttributeNames", "getSupplementalGeometryAttributeNames", "getInspectionCharacteristicAttributeNames", "getProcessStepAttributeNames", "getComponents", "getComponentInstances", "getComponentOccurrences", "getEntities", "getGdts", "getViews", "getSupplementalGeometries", "getInspectionCharacteristics", "getProcessSteps", "getDocuments", "getDocumentPages", "getDocumentAttributeNames", "getDocumentPageAttributeNames" };
		/// <summary>
		/// Functions called on a subject after '.', as in s.toUpperCase(); TryParseFunction rejects
		/// a null subject for names only in this list.
		/// </summary>
		private readonly string[] contextualFunctionNames = new string[] { "getImage", "getAnnotationImage", "grayScale", "resize", "substring", "concat", "replace", "includes", "toUpperCase", "toLowerCase", "toString", "toFixed", "exec", "getComponent", "getComponentInstance", "getGdt", "getSupplementalGeometry", "getView", "getRows", "filter", "map", "reduce", "reverse", "sort", "findIndex", "getGdts", "treeToTable" };
		/// <summary>
		/// May be null, and Parse then returns the tree as parsed.
		/// </summary>
		private readonly QueryJsOptimizer optimizer;

		public QueryJsParser(QueryJsOptimizer optimizer)
		{
			this.optimizer = optimizer;
		}

		/// <summary>
		/// The six brace characters are removed before tokenizing, so source indices in errors
		/// count from the first character after '{{{'. When the tokenizer yields no tokens, the
		/// result is an empty statement node with index 0.
		/// </summary>
		public QueryJsAstNode Parse(string text)
		{
			// A string that passes both checks has at least six characters, since no character can
			// be both '{' and '}', so the Substring below never gets a negative length.
			if (!text.StartsWith("{{{") || !text.EndsWith("}}}"))
			{
				throw new QueryJsException(0, "Statement does not include qualifying pattern.");
			}
			// Drops three characters from each end; '{{{}}}' leaves an empty inner text.
			text = text.Substring(3, text.Length - 6);
			QueryJsTokenizer tokenizer = new QueryJsTokenizer();
			List<QueryJsToken> list = tokenizer.Tokenize(text);
			if (list.Count == 0)
			{
				return new QueryJsEmptyStatement(0);
			}
			this.tokenTracker = new QueryJsParser.TokenTracker
			{
				CurrentTokenIndex = 0,
				Tokens = list.ToArray()
			};
			// The top-level parse lets operators be consumed, has no stop token and a floor of -1,
			// below every operator precedence, so the whole expression is read.
			QueryJsAstNode queryJsAstNode = this.ParseStatement(new QueryJsParser.ParseOptions(true, null, -1, null), false);
			// Leftover tokens mean the expression ended early: '{{{1 )}}}' parses 1, stops at ')',
			// and fails here.
			if (!this.tokenTracker.PastEndOfTokens)
			{
				throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Unrecognized token(s) at " + this.tokenTracker.CurrentSourceIndex);
			}
			if (this.optimizer != null)
			{
				return this.optimizer.Optimize(queryJsAstNode);
			}
			return queryJsAstNode;
		}

		/// <summary>
		/// Tests the current token against each primary form in a fixed order, and the order
		/// matters. Literals come first, so '[' at the start of an operand is always an array
		/// literal. Object type names, subject-free function names and built-in variables are
		/// matched before arrow parameters, which is why ValidateParameterName forbids those names.
		/// Most branches pass their node on to ParseChainedFunction so member access and operators
		/// can follow.
		/// </summary>
		private QueryJsAstNode ParseStatement(QueryJsParser.ParseOptions parseOptions, bool allowUnquotedStringLiteral)
		{
			QueryJsLiteral queryJsLiteral = this.ParseLiteral();
			if (queryJsLiteral != null)
			{
				return this.ParseChainedFunction(queryJsLiteral, parseOptions);
			}
			// Text and index are taken before any Advance, so the nodes built below carry the
			// index of their first token.
			string currentTokenText = this.tokenTracker.CurrentTokenText;
			int currentSourceIndex = this.tokenTracker.CurrentSourceIndex;
			if (this.objectTypeNames.Contains(currentTokenText))
			{
				return this.ParseObjectType(parseOptions, currentTokenText, currentSourceIndex);
			}
			// A leading '/' starts a regular expression literal here; ParseRegExp either returns a
			// node for it or throws.
			if (currentTokenText == "/")
			{
				QueryJsRegExp queryJsRegExp = this.ParseRegExp();
				if (queryJsRegExp != null)
				{
					return this.ParseChainedFunction(queryJsRegExp, parseOptions);
				}
			}
			if (currentTokenText == "new")
			{
				return this.ParseNew(parseOptions, currentSourceIndex);
			}
            // A subject-free function name starts a call chain, as in getComponents().filter(c =>
            // c.name == 'A').
            if (this.nonContextualFunctionNames.Contains(currentTokenText))
            {
                return this.TryParseGlobalChainedFunction(parseOptions);
            }
            else if (currentTokenText == "(")
            {
                return this.ParseGroup(parseOptions);
            }
            else
            {
                // Built-in variable names are checked before arrow parameters, so they always take
                // priority.
                if (QueryJsTokens.SpecialVariableNames.Contains(currentTokenText))
                {
                    this.tokenTracker.Advance();
                    return this.ParseChainedFunction(new QueryJsBuiltInVariable(currentSourceIndex, currentTokenText), parseOptions);
                }
                // Only names declared by an enclosing arrow function count as variables; any other
                // bare word falls through to the checks below.
                if (parseOptions.IsAllowedVariableName(currentTokenText))
                {
                    this.tokenTracker.Advance();
                    return this.ParseChainedFunction(new QueryJsVariable(currentSourceIndex, currentTokenText), parseOptions);
                }
                // 'item' is matched after parameters, and ValidateParameterName forbids it as a
                // parameter name, so it always reaches this branch.
                if (currentTokenText == "item")
                {
                    this.tokenTracker.Advance();
                    return this.ParseChainedFunction(new QueryJsGenericItemObjectContext(currentSourceIndex), parseOptions);
                }
                // A sign, '!', '<' or '>' at the start of an operand is a prefix. When the
                // caller's floor is above the operator's own precedence, the operator is read as
                // unary right here; otherwise TryParseOperator builds it with a null left-hand
                // side. Either way the node has no left operand.
                if (currentTokenText == "-" || currentTokenText == "+" || currentTokenText == "!" || currentTokenText == "<" || currentTokenText == ">")
                {
                    // In 'a * -b', the operand after '*' is parsed with floor 14 and '-' has 13,
                    // so this branch takes '-' and parses b with the floor of '!' (15) and
                    // operators off, keeping the operand to b and its chain. At top level, '-x +
                    // 1' has floor -1 and goes to TryParseOperator instead, giving (-x) + 1.
                    if (this.GetOperatorPrecedence(currentSourceIndex, currentTokenText) < parseOptions.MinOperatorPrecedence)
                    {
                        this.tokenTracker.Advance();
                        return this.CreateOperator(currentTokenText, null, this.ParseStatement(new QueryJsParser.ParseOptions(false, parseOptions.StopChainingOperatorsAtToken, this.GetOperatorPrecedence(currentSourceIndex, "!"), parseOptions.AllowedVariableNames), false), currentSourceIndex, parseOptions);
                    }
                    return this.TryParseOperator(null, parseOptions);
                }
                if (!allowUnquotedStringLiteral)
                {
                    // Any token that matched none of the forms above, such as ')' or ':' at the
                    // start of an operand, fails here.
                    throw new QueryJsException(currentSourceIndex, "Parse error at " + currentSourceIndex);
                }
                if (currentTokenText.Length > 0 && QueryJsTokenizer.IsSpecialCharacter(currentTokenText[0]))
                {
                    throw new QueryJsException(currentSourceIndex, "Special character '" + currentTokenText[0] + "' is not allowed at " + currentSourceIndex);
                }
                QueryJsLiteralString queryJsLiteralString = new QueryJsLiteralString(currentSourceIndex, currentTokenText);
                this.tokenTracker.Advance();
                return queryJsLiteralString;
            }
		}

		/// <summary>
		/// Only new RegExp(pattern, flags) is accepted, with both arguments required and separated
		/// by ','. The arguments are parsed with the caller's options, so whether they may contain
		/// operators depends on where the 'new' appears. The dynamic regular expression node then
		/// chains like any other value. Each error message points at the 'new' token.
		/// </summary>
		private QueryJsAstNode ParseNew(QueryJsParser.ParseOptions parseOptions, int sourceIndex)
		{
			this.tokenTracker.Advance();
			if (this.tokenTracker.CurrentTokenText != "RegExp")
			{
				throw new QueryJsException(sourceIndex, "Unsupported object type constructor at " + sourceIndex);
			}
			this.tokenTracker.Advance();
			if (this.tokenTracker.CurrentTokenText != "(")
			{
				throw new QueryJsException(sourceIndex, "Expected '(' at " + sourceIndex);
			}
			this.tokenTracker.Advance();
			QueryJsAstNode regularExpression = this.ParseStatement(parseOptions, false);
			if (this.tokenTracker.CurrentTokenText != ",")
			{
				throw new QueryJsException(sourceIndex, "Expected ',' at " + sourceIndex);
			}
			this.tokenTracker.Advance();
			QueryJsAstNode modifiers = this.ParseStatement(parseOptions, false);
			if (this.tokenTracker.CurrentTokenText != ")")
			{
				throw new QueryJsException(sourceIndex, "Expected ')' at " + sourceIndex);
			}
			this.tokenTracker.Advance();
			QueryJsDynamicRegExp queryJsDynamicRegExp = new QueryJsDynamicRegExp(sourceIndex, regularExpression, modifiers);
			return this.ParseChainedFunction(queryJsDynamicRegExp, parseOptions);
		}

		/// <summary>
		/// Reads an object type name followed by an attribute access, such as component.name or
		/// component['x'], into a QueryJsGetDynamicObject wrapped in a property read. The
		/// top-prefixed names become their base type with the system flag set, so topComponent.x
		/// reads the component type with isSystemAttribute true. Bracket notation takes any
		/// expression as the name, while dot notation first goes through ParseChainedFunction so
		/// that a call or property can follow the type name.
		/// </summary>
		private QueryJsAstNode ParseObjectType(QueryJsParser.ParseOptions parseOptions, string text, int sourceIndex)
		{
			string objectTypeName = text;
			this.tokenTracker.Advance();
			bool isDotAccess = this.tokenTracker.CurrentTokenText == ".";
			bool isBracketAccess = this.tokenTracker.CurrentTokenText == "[";
			// A bare type name is never a value on its own.
			if (!isDotAccess && !isBracketAccess)
			{
				throw new QueryJsException(sourceIndex, "Object type name found without attribute name at " + sourceIndex);
			}
			bool isSystemAttribute = false;
			if (objectTypeName == "topComponent")
			{
				objectTypeName = "component";
				isSystemAttribute = true;
			}
			else if (objectTypeName == "topComponentInstance")
			{
				objectTypeName = "componentInstance";
				isSystemAttribute = true;
			}
			else if (objectTypeName == "topComponentOccurrence")
			{
				objectTypeName = "componentOccurrence";
				isSystemAttribute = true;
			}
			// The type id is looked up after the top-prefix mapping, so each top name shares its
			// id with its base type.
			QueryJsGetDynamicObject queryJsGetDynamicObject = new QueryJsGetDynamicObject(sourceIndex, QueryJsHelpers.GetObjectTypeId(objectTypeName), isSystemAttribute);
			QueryJsAstNode queryJsAstNode;
			// The name inside the brackets is parsed with operators allowed, so component['a' + x]
			// is accepted. The property node takes the source index of that name expression.
			if (isBracketAccess)
			{
				this.tokenTracker.Advance();
				QueryJsAstNode propertyName = this.ParseStatement(new QueryJsParser.ParseOptions(true, parseOptions.StopChainingOperatorsAtToken, parseOptions.MinOperatorPrecedence, parseOptions.AllowedVariableNames), false);
				queryJsAstNode = new QueryJsGetPropertyValue(propertyName.SourceIndex, queryJsGetDynamicObject, propertyName);
				if (this.tokenTracker.CurrentTokenText != "]")
				{
					throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ']' at " + this.tokenTracker.CurrentSourceIndex);
				}
				this.tokenTracker.Advance();
			}
			else
			{
				queryJsAstNode = this.ParseChainedFunction(queryJsGetDynamicObject, parseOptions);
				if (queryJsAstNode == queryJsGetDynamicObject)
				{
					this.tokenTracker.Advance();
					int currentSourceIndex = this.tokenTracker.CurrentSourceIndex;
					string nextTokenAndAdvance = this.tokenTracker.GetNextTokenAndAdvance();
					if (nextTokenAndAdvance.Length > 0 && (QueryJsTokenizer.IsSpecialCharacter(nextTokenAndAdvance[0]) || QueryJsTokenizer.IsDigit(nextTokenAndAdvance[0])))
					{
						throw new QueryJsException(currentSourceIndex, "Attribute names referenced using dot notation cannot start with numbers or special characters at " + currentSourceIndex + ". You need to use bracket notation [] for those.");
					}
					QueryJsLiteralString propertyName2 = new QueryJsLiteralString(currentSourceIndex, nextTokenAndAdvance);
					queryJsAstNode = new QueryJsGetPropertyValue(propertyName2.SourceIndex, queryJsGetDynamicObject, propertyName2);
				}
			}
			// A second chain pass lets further links and operators follow a bracket access, as in
			// component['a'].b.
			queryJsAstNode = this.ParseChainedFunction(queryJsAstNode, parseOptions);
			if (queryJsAstNode != null && (this.tokenTracker.PastEndOfTokens || this.tokenTracker.CurrentTokenText != "["))
			{
				return queryJsAstNode;
			}
			throw new QueryJsException(sourceIndex, "Object type name found without attribute name at " + sourceIndex);
		}

		/// <summary>
		/// Reads a literal /pattern/flags. The pattern text is the FollowingText of the opening '/'
		/// token, and the tokens up to the next '/' are only skipped over. The flags are the single
		/// token after the closing '/'. For /ab+/gi the flags are 'gi'; any character other than m,
		/// i or g, as in /ab/x, fails with the opening index.
		/// </summary>
		private QueryJsRegExp ParseRegExp()
		{
			if (this.tokenTracker.CurrentTokenText == "/")
			{
				int currentSourceIndex = this.tokenTracker.CurrentSourceIndex;
				string followingText = this.tokenTracker.CurrentToken.FollowingText;
				this.tokenTracker.Advance();
				while (this.tokenTracker.CurrentTokenText != "/")
				{
					this.tokenTracker.Advance();
					if (this.tokenTracker.PastEndOfTokens)
					{
						throw new QueryJsException(this.tokenTracker.LastSourceIndex, "Unexpected end of regular expression at " + this.tokenTracker.LastSourceIndex);
					}
				}
				if (followingText == "")
				{
					// The empty-pattern error is raised only after the closing '/' has been found,
					// and it points at the opening '/'.
					throw new QueryJsException(currentSourceIndex, "No pattern specified for regular expression at " + currentSourceIndex);
				}
				this.tokenTracker.Advance();
				string text = "";
				// A ',', '.' or ')' right after the closing '/' means there are no flags. Otherwise
				// the next token is read as the flag string and only m, i and g are accepted.
				if (this.tokenTracker.CurrentTokenText != "," && this.tokenTracker.CurrentTokenText != "." && this.tokenTracker.CurrentTokenText != ")")
				{
					text = this.tokenTracker.GetNextTokenAndAdvance();
				}
				for (int i = 0; i < text.Length; i++)
				{
					if (text[i] != 'm' && text[i] != 'i' && text[i] != 'g')
					{
						throw new QueryJsException(currentSourceIndex, string.Concat(new object[]
						{
							"Illegal modifier '",
							text[i],
							"' in regular expression at ",
							currentSourceIndex
						}));
					}
				}
				return new QueryJsCompiledRegExp(currentSourceIndex, followingText, text);
			}
			return null;
		}

		/// <summary>
		/// The call gets a null subject; its result then takes part in chaining and operators like
		/// any primary.
		/// </summary>
		private QueryJsAstNode TryParseGlobalChainedFunction(QueryJsParser.ParseOptions parseOptions)
		{
			QueryJsAstNode queryJsAstNode = this.TryParseFunction(null, parseOptions);
			return this.ParseChainedFunction(queryJsAstNode, parseOptions);
		}

		/// <summary>
		/// Called with the current token just after '.' or '['. The name is either any expression
		/// up to ']', or the single next token taken as literal text. The property node's source
		/// index is that of the token after '.' or '['.
		/// </summary>
		private QueryJsAstNode ParseChainedProperty(QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions, string postFunctionToken)
		{
			bool isDotAccess = postFunctionToken == ".";
			bool isBracketAccess = postFunctionToken == "[";
			int currentSourceIndex = this.tokenTracker.CurrentSourceIndex;
			if (!isDotAccess && !isBracketAccess)
			{
				throw new QueryJsException(currentSourceIndex, "Expected property name or function after find at " + currentSourceIndex);
			}
			QueryJsAstNode queryJsAstNode;
			if (isBracketAccess)
			{
				queryJsAstNode = this.ParseStatement(new QueryJsParser.ParseOptions(true, parseOptions.StopChainingOperatorsAtToken, parseOptions.MinOperatorPrecedence, parseOptions.AllowedVariableNames), false);
				if (this.tokenTracker.CurrentTokenText != "]")
				{
					throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ']' at " + this.tokenTracker.CurrentSourceIndex);
				}
				this.tokenTracker.Advance();
			}
			else
			{
				int currentSourceIndex2 = this.tokenTracker.CurrentSourceIndex;
				string nextTokenAndAdvance = this.tokenTracker.GetNextTokenAndAdvance();
				// Dot notation takes one raw token as the name, so a name starting with a digit,
				// such as x.3d, fails here and must be written x['3d'].
				if (nextTokenAndAdvance.Length > 0 && (QueryJsTokenizer.IsSpecialCharacter(nextTokenAndAdvance[0]) || QueryJsTokenizer.IsDigit(nextTokenAndAdvance[0])))
				{
					throw new QueryJsException(currentSourceIndex2, "Attribute names referenced using dot notation cannot start with numbers or special characters at " + currentSourceIndex2 + ". You need to use bracket notation [] for those.");
				}
				queryJsAstNode = new QueryJsLiteralString(currentSourceIndex2, nextTokenAndAdvance);
			}
			return new QueryJsGetPropertyValue(currentSourceIndex, subject, queryJsAstNode);
		}

		/// <summary>
		/// Folds '.', '[', '?.' and '?[' links onto currentSubject from left to right. A '.'
		/// followed by a known function name and '(' becomes a call with the chain so far as its
		/// subject, and the loop goes on. Any other '.' or '[' becomes a property read, after which
		/// the method calls itself on the new node and returns. When no link remains and the
		/// options allow it, the chain is passed to TryParseOperator as a left operand.
		/// </summary>
		private QueryJsAstNode ParseChainedFunction(QueryJsAstNode currentSubject, QueryJsParser.ParseOptions parseOptions)
		{
			while (!this.tokenTracker.PastEndOfTokens && (this.tokenTracker.CurrentTokenText == "." || this.tokenTracker.CurrentTokenText == "[" || (this.tokenTracker.CurrentTokenText == "?" && (this.tokenTracker.NextTokenText == "." || this.tokenTracker.NextTokenText == "["))))
			{
				int optionalChainSourceIndex;
				// '?' counts as optional chaining only when '.' or '[' follows; otherwise it is
				// left to TryParseOperator as the conditional operator.
				if (this.tokenTracker.CurrentTokenText == "?" && (this.tokenTracker.NextTokenText == "." || this.tokenTracker.NextTokenText == "["))
				{
					optionalChainSourceIndex = this.tokenTracker.CurrentSourceIndex;
					this.tokenTracker.Advance();
				}
				else
				{
					optionalChainSourceIndex = -1;
				}
				string currentTokenText = this.tokenTracker.CurrentTokenText;
				if (currentTokenText == ".")
				{
					this.tokenTracker.Advance();
					// TryParseFunction returns null when the name after '.' is not a known
					// function or is the last token, so x.filter at the end of a statement reads
					// the attribute 'filter'.
					QueryJsAstNode queryJsAstNode = this.TryParseFunction(currentSubject, parseOptions);
					if (queryJsAstNode != null)
					{
						// The optional guard covers only this one link. In a?.b.c, the later .c
						// applies to the result of the guarded a.b, which is null when a is null
						// or undefined.
						currentSubject = ((optionalChainSourceIndex == -1) ? queryJsAstNode : QueryJsParser.BuildNullUndefinedConditionalOperator(optionalChainSourceIndex, currentSubject, queryJsAstNode));
					}
					else if (!this.tokenTracker.PastEndOfTokens)
					{
						QueryJsAstNode queryJsAstNode2 = this.ParseChainedProperty(currentSubject, parseOptions, currentTokenText);
						if (optionalChainSourceIndex > -1)
						{
							queryJsAstNode2 = QueryJsParser.BuildNullUndefinedConditionalOperator(optionalChainSourceIndex, currentSubject, queryJsAstNode2);
						}
						return this.ParseChainedFunction(queryJsAstNode2, parseOptions);
					}
				}
				else if (currentTokenText == "[")
				{
					this.tokenTracker.Advance();
					if (!this.tokenTracker.PastEndOfTokens)
					{
						QueryJsAstNode queryJsAstNode3 = this.ParseChainedProperty(currentSubject, parseOptions, currentTokenText);
						if (optionalChainSourceIndex > -1)
						{
							queryJsAstNode3 = QueryJsParser.BuildNullUndefinedConditionalOperator(optionalChainSourceIndex, currentSubject, queryJsAstNode3);
						}
						return this.ParseChainedFunction(queryJsAstNode3, parseOptions);
					}
				}
			}
			// MoreTokens requires a token after the current one, because an operator with nothing
			// after it cannot be completed. In '{{{1 +}}}' the chain returns 1, and Parse then
			// reports '+' as unrecognized. Operators are also skipped when the current token is
			// the stop token, as ')' is inside ParseGroup.
			if (parseOptions.DescendIntoOperators && this.tokenTracker.MoreTokens)
			{
				string currentTokenText2 = this.tokenTracker.CurrentTokenText;
				string stopChainingOperatorsAtToken = parseOptions.StopChainingOperatorsAtToken;
				if (currentTokenText2 != stopChainingOperatorsAtToken)
				{
					return this.TryParseOperator(currentSubject, parseOptions);
				}
			}
			return currentSubject;
		}

		/// <summary>
		/// Turns an optional link into (subject !== null &amp;&amp; subject !== undefined) ? access
		/// : null. The same subject node object appears in both tests and inside the access, and a
		/// skipped link yields null rather than undefined.
		/// </summary>
		private static QueryJsConditionalOperator BuildNullUndefinedConditionalOperator(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode trueExpression)
		{
			return new QueryJsConditionalOperator(sourceIndex, new QueryJsLogicalAndOperator(sourceIndex, new QueryJsStrictNotEqualsOperator(sourceIndex, subject, new QueryJsLiteralNull(sourceIndex)), new QueryJsStrictNotEqualsOperator(sourceIndex, subject, new QueryJsLiteralUndefined(sourceIndex))), trueExpression, new QueryJsLiteralNull(sourceIndex));
		}

		/// <summary>
		/// Precedence climbing. The loop takes each operator at or above the floor and parses its
		/// right operand with operators off. Tighter operators that follow are then bound to that
		/// operand by a recursive call before the node is built. Equal precedence falls to the
		/// outer loop, so a - b - c becomes (a - b) - c. For 1 + 2 * 3 - 4 at floor -1: '+' takes
		/// 2, '*' (14 &gt; 13) pulls 2 * 3 into the right side, and '-' (13, not above 13) is left
		/// to the loop, giving (1 + 2 * 3) - 4.
		/// </summary>
		private QueryJsAstNode TryParseOperator(QueryJsAstNode lhs, QueryJsParser.ParseOptions parseOptions)
		{
			if (this.tokenTracker.PastEndOfTokens)
			{
				return lhs;
			}
			string operatorName = this.PeekOperatorName();
			int currentSourceIndex = this.tokenTracker.CurrentSourceIndex;
			while (operatorName != null && this.GetOperatorPrecedence(-1, operatorName) >= parseOptions.MinOperatorPrecedence)
			{
				string currentOperator = operatorName;
				// Each operator character is a token of its own, so the operator is consumed by
				// advancing once per character; '!==' moves three tokens.
				for (int i = 0; i < currentOperator.Length; i++)
				{
					this.tokenTracker.Advance();
				}
				string extraOperator = this.PeekOperatorName();
				// Right after an operator, only '!', '+', '-' or '/' may follow, as a prefix or
				// the start of a regular expression; 'a == == b' fails here.
				if (extraOperator != null && extraOperator != "!" && extraOperator != "+" && extraOperator != "-" && extraOperator != "/")
				{
					throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, string.Concat(new object[]
					{
						"Extra operator '",
						extraOperator,
						"' found at ",
						currentSourceIndex
					}));
				}
				// Operators are off and the floor is the current operator's precedence, so the
				// operand is one primary with its chain, or a prefix operator.
				QueryJsAstNode queryJsAstNode = this.ParseStatement(new QueryJsParser.ParseOptions(false, parseOptions.StopChainingOperatorsAtToken, this.GetOperatorPrecedence(-1, currentOperator), parseOptions.AllowedVariableNames), false);
				operatorName = this.PeekOperatorName();
				while (operatorName != null && this.GetOperatorPrecedence(-1, operatorName) > this.GetOperatorPrecedence(-1, currentOperator))
				{
					queryJsAstNode = this.TryParseOperator(queryJsAstNode, new QueryJsParser.ParseOptions(parseOptions.DescendIntoOperators, parseOptions.StopChainingOperatorsAtToken, this.GetOperatorPrecedence(-1, operatorName), parseOptions.AllowedVariableNames));
					operatorName = this.PeekOperatorName();
				}
				lhs = this.CreateOperator(currentOperator, lhs, queryJsAstNode, currentSourceIndex, parseOptions);
				// For a conditional, CreateOperator has consumed ':' and the false branch, so the
				// earlier peek, which stopped at ':', no longer matches the position and is taken
				// again.
				if (currentOperator == "?")
				{
					operatorName = this.PeekOperatorName();
				}
			}
			return lhs;
		}

		/// <summary>
		/// Maps an operator name to its node. Unary '!' keeps only the right operand. For '?', lhs
		/// is the condition and rhs the true branch, and the false branch is parsed here after ':'.
		/// </summary>
		private QueryJsAstNode CreateOperator(string op, QueryJsAstNode lhs, QueryJsAstNode rhs, int sourceIndex, QueryJsParser.ParseOptions parseOptions)
		{
			switch (op)
			{
			case "==":
				return new QueryJsEqualsOperator(sourceIndex, lhs, rhs);
			case "===":
				return new QueryJsStrictEqualsOperator(sourceIndex, lhs, rhs);
			case "!=":
				return new QueryJsNotEqualsOperator(sourceIndex, lhs, rhs);
			case "!==":
				return new QueryJsStrictNotEqualsOperator(sourceIndex, lhs, rhs);
			case "<":
				return new QueryJsLessThanOperator(sourceIndex, lhs, rhs);
			case "<=":
				return new QueryJsLessThanOrEqualOperator(sourceIndex, lhs, rhs);
			case ">":
				return new QueryJsGreaterThanOperator(sourceIndex, lhs, rhs);
			case ">=":
				return new QueryJsGreaterThanOrEqualOperator(sourceIndex, lhs, rhs);
			case "&&":
				return new QueryJsLogicalAndOperator(sourceIndex, lhs, rhs);
			case "||":
				return new QueryJsLogicalOrOperator(sourceIndex, lhs, rhs);
			case "!":
				return new QueryJsLogicalNotOperator(sourceIndex, rhs);
			case "*":
				return new QueryJsMultiplicationOperator(sourceIndex, lhs, rhs);
			case "/":
				return new QueryJsDivisionOperator(sourceIndex, lhs, rhs);
			case "-":
				return new QueryJsSubtractionOperator(sourceIndex, lhs, rhs);
			case "+":
				return new QueryJsPlusOperator(sourceIndex, lhs, rhs);
			case "?":
				if (this.tokenTracker.CurrentTokenText != ":")
				{
					// The true branch may itself be a conditional, as in a ? b ? c : d : e. It is
					// finished here, with '?' as stop token, before the outer ':' is looked for,
					// giving a ? (b ? c : d) : e.
					if (this.tokenTracker.CurrentTokenText != "?")
					{
						throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ':' in conditional operator at " + this.tokenTracker.CurrentSourceIndex);
					}
					rhs = this.TryParseOperator(rhs, new QueryJsParser.ParseOptions(parseOptions.DescendIntoOperators, "?", parseOptions.MinOperatorPrecedence, parseOptions.AllowedVariableNames));
				}
				// Steps over ':', which PeekOperatorName never returns and so is still the current
				// token.
				this.tokenTracker.Advance();
				// The false branch is parsed with the caller's stop token, so a following
				// conditional is chained inside it, which keeps conditionals right-associative.
				return new QueryJsConditionalOperator(sourceIndex, lhs, rhs, this.ParseStatement(new QueryJsParser.ParseOptions(parseOptions.DescendIntoOperators, parseOptions.StopChainingOperatorsAtToken, parseOptions.MinOperatorPrecedence, parseOptions.AllowedVariableNames), false));
			default:
				throw new QueryJsException(sourceIndex, "Operator '" + op + "' not supported at " + sourceIndex);
			}
		}

		/// <summary>
		/// Reads the operator at the current position without moving, joining single-character
		/// tokens: '=' '=' '=' gives '===', '!' '=' gives '!=', '&amp;' '&amp;' gives '&amp;&amp;'.
		/// A lone '=', '&amp;' or '|', and ':', give null, which ends operator parsing, so '{{{1 =
		/// 2}}}' stops after 1 and fails in Parse.
		/// </summary>
		private string PeekOperatorName()
		{
			if (this.tokenTracker.PastEndOfTokens)
			{
				return null;
			}
			string currentTokenText = this.tokenTracker.CurrentTokenText;
			// Counts the tokens after the current one, so each look-ahead below stays inside the
			// array.
			int remainingTokens = this.tokenTracker.TokenCount - 1 - this.tokenTracker.CurrentTokenIndex;
			if (currentTokenText == "=" && remainingTokens > 0 && this.tokenTracker.NextTokenText == "=")
			{
				if (remainingTokens <= 1 || this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex + 2).Text != "=")
				{
					return "==";
				}
				return "===";
			}
			else if (currentTokenText == "!" && remainingTokens > 0 && this.tokenTracker.NextTokenText == "=")
			{
				if (remainingTokens <= 1 || this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex + 2).Text != "=")
				{
					return "!=";
				}
				return "!==";
			}
			else if (currentTokenText == "<" && remainingTokens > 0 && this.tokenTracker.NextTokenText == "=")
			{
				return "<=";
			}
			else if (currentTokenText == ">" && remainingTokens > 0 && this.tokenTracker.NextTokenText == "=")
			{
				return ">=";
			}
			else if (currentTokenText == "&" && remainingTokens > 0 && this.tokenTracker.NextTokenText == "&")
			{
				return "&&";
			}
			else if (currentTokenText == "|" && remainingTokens > 0 && this.tokenTracker.NextTokenText == "|")
			{
				return "||";
			}
			else if (currentTokenText == "*" || currentTokenText == "/" || currentTokenText == "-" || currentTokenText == "+" || currentTokenText == "?" || currentTokenText == "!" || currentTokenText == "<" || currentTokenText == ">")
			{
				return currentTokenText;
			}
			return null;
		}

		/// <summary>
		/// Higher binds tighter: '?' 4, '||' 5, '&amp;&amp;' 6, equality 10, comparison 11, '+' and
		/// '-' 13, '*' and '/' 14, '!' 15. sourceIndex is used only in the error message; callers
		/// pass -1 for names that came from PeekOperatorName.
		/// </summary>
		private int GetOperatorPrecedence(int sourceIndex, string operatorName)
		{
			switch (operatorName)
			{
			case "==":
			case "!=":
			case "===":
			case "!==":
				return 10;
			case "<":
			case "<=":
			case ">":
			case ">=":
				return 11;
			case "+":
			case "-":
				return 13;
			case "*":
			case "/":
				return 14;
			case "!":
				return 15;
			case "&&":
				return 6;
			case "||":
				return 5;
			case "?":
				return 4;
			default:
				throw new QueryJsException(sourceIndex, "Operator '" + operatorName + "' not supported at " + sourceIndex);
			}
		}

		/// <summary>
		/// Reads name(...) at the current token for a known function name and returns its node with
		/// the position after ')'. For an unknown name, or a name that is the last token, it
		/// returns null without moving, so the caller treats the name as an attribute. Argument
		/// parsing is left to a helper per function, and each helper must leave ')' as the current
		/// token.
		/// </summary>
		private QueryJsAstNode TryParseFunction(QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			string currentTokenText = this.tokenTracker.CurrentTokenText;
			bool isContextual = this.contextualFunctionNames.Contains(currentTokenText);
			bool isNonContextual = this.nonContextualFunctionNames.Contains(currentTokenText);
			if (!isContextual && !isNonContextual)
			{
				return null;
			}
			if (!this.tokenTracker.MoreTokens)
			{
				return null;
			}
			int currentSourceIndex = this.tokenTracker.CurrentSourceIndex;
			this.tokenTracker.Advance();
			if (this.tokenTracker.CurrentTokenText != "(")
			{
				throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected '(' or '.' at " + this.tokenTracker.CurrentSourceIndex);
			}
			this.tokenTracker.Advance();
			// 'getGdts' is in both name lists, so neither check applies to it, and it receives
			// whatever subject it has, possibly null.
			if (isContextual && !isNonContextual && subject == null)
			{
				throw new QueryJsException(currentSourceIndex, "The function '" + currentTokenText + "' requires a context - it cannot be used by itself.");
			}
			if (isNonContextual && !isContextual && subject != null)
			{
				throw new QueryJsException(currentSourceIndex, "The function '" + currentTokenText + "' does not operate on other objects - it is meant to be called with no context.");
			}
			QueryJsAstNode queryJsAstNode;
			switch (currentTokenText)
			{
			case "getImage":
				queryJsAstNode = this.ParseGetImageFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "getAnnotationImage":
				queryJsAstNode = this.ParseGetAnnotationImageFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "toUpperCase":
				queryJsAstNode = this.ParseToUpperCaseFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "toLowerCase":
				queryJsAstNode = this.ParseToLowerCaseFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "toString":
				queryJsAstNode = this.ParseToStringFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "toFixed":
				queryJsAstNode = this.ParseToFixedFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "treeToTable":
				queryJsAstNode = this.ParseTreeToTableFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "grayScale":
				queryJsAstNode = this.ParseGrayScaleFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "resize":
				queryJsAstNode = this.ParseResizeFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "substring":
				queryJsAstNode = this.ParseSubstringFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "concat":
				queryJsAstNode = this.ParseConcatFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "replace":
				queryJsAstNode = this.ParseReplaceFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "includes":
				queryJsAstNode = this.ParseIncludesFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "exec":
				queryJsAstNode = this.ParseExecFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "getComponent":
			case "getComponentInstance":
			case "getGdt":
			case "getSupplementalGeometry":
			case "getView":
				// These calls read no arguments; the type id comes from the function name itself.
				queryJsAstNode = this.ParseGetFunction(currentTokenText, currentSourceIndex, subject);
				break;
			case "getWorkspaceAttributeNames":
			case "getComponentAttributeNames":
			case "getComponentInstanceAttributeNames":
			case "getComponentOccurrenceAttributeNames":
			case "getEntityAttributeNames":
			case "getGdtAttributeNames":
			case "getViewAttributeNames":
			case "getSupplementalGeometryAttributeNames":
			case "getInspectionCharacteristicAttributeNames":
			case "getProcessStepAttributeNames":
			case "getDocumentAttributeNames":
			case "getDocumentPageAttributeNames":
				// The attribute-name functions and the plural getters below read no arguments, so
				// anything between the parentheses fails at the ')' check.
				queryJsAstNode = this.ParseGetAttributeNamesFunction(currentTokenText, currentSourceIndex);
				break;
			case "getComponents":
				queryJsAstNode = new QueryJsGetDynamicObjectsFunction(currentSourceIndex, StandardDynamicObjectTypes.ComponentType.Id, null);
				break;
			case "getComponentInstances":
				queryJsAstNode = new QueryJsGetDynamicObjectsFunction(currentSourceIndex, StandardDynamicObjectTypes.InstanceType.Id, null);
				break;
			case "getComponentOccurrences":
				queryJsAstNode = new QueryJsGetDynamicObjectsFunction(currentSourceIndex, StandardDynamicObjectTypes.ComponentOccurrenceType.Id, null);
				break;
			case "getEntities":
				queryJsAstNode = new QueryJsGetDynamicObjectsFunction(currentSourceIndex, StandardDynamicObjectTypes.OccurrenceType.Id, null);
				break;
			case "getGdts":
				// Only getGdts passes its subject on; every other plural getter here gets null.
				queryJsAstNode = new QueryJsGetDynamicObjectsFunction(currentSourceIndex, StandardDynamicObjectTypes.GdtType.Id, subject);
				break;
			case "getViews":
				queryJsAstNode = new QueryJsGetDynamicObjectsFunction(currentSourceIndex, StandardDynamicObjectTypes.ViewType.Id, null);
				break;
			case "getSupplementalGeometries":
				queryJsAstNode = new QueryJsGetDynamicObjectsFunction(currentSourceIndex, StandardDynamicObjectTypes.SupplementalGeometryType.Id, null);
				break;
			case "getInspectionCharacteristics":
				queryJsAstNode = new QueryJsGetDynamicObjectsFunction(currentSourceIndex, StandardDynamicObjectTypes.InspectionCharacteristicType.Id, null);
				break;
			case "getProcessSteps":
				queryJsAstNode = new QueryJsGetDynamicObjectsFunction(currentSourceIndex, StandardDynamicObjectTypes.ProcessStepType.Id, null);
				break;
			case "getDocuments":
				queryJsAstNode = new QueryJsGetDynamicObjectsFunction(currentSourceIndex, StandardDynamicObjectTypes.DocumentType.Id, null);
				break;
			case "getDocumentPages":
				queryJsAstNode = new QueryJsGetDynamicObjectsFunction(currentSourceIndex, StandardDynamicObjectTypes.DocumentPageType.Id, null);
				break;
			case "throw":
				queryJsAstNode = this.ParseThrowFunction(currentSourceIndex, parseOptions);
				break;
			case "filter":
				queryJsAstNode = this.ParseFilterFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "map":
				queryJsAstNode = this.ParseMapFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "reduce":
				queryJsAstNode = this.ParseReduceFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "reverse":
				queryJsAstNode = this.ParseReverseFunction(currentSourceIndex, subject);
				break;
			case "sort":
				queryJsAstNode = this.ParseSortFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "findIndex":
				queryJsAstNode = this.ParseFindIndexFunction(currentSourceIndex, subject, parseOptions);
				break;
			case "getRows":
				queryJsAstNode = this.ParseGetRowsFunction(currentSourceIndex, subject);
				break;
			default:
				throw new QueryJsException(currentSourceIndex, string.Format("Function '{0}' is not supported at {1}.", currentTokenText, currentSourceIndex));
			}
			// Each branch must stop at ')', which is consumed here.
			if (this.tokenTracker.CurrentTokenText != ")")
			{
				throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ')' at " + this.tokenTracker.CurrentSourceIndex);
			}
			this.tokenTracker.Advance();
			return queryJsAstNode;
		}

		/// <summary>
		/// Takes one arrow function of 1 to 3 parameters. The count is checked after the body is
		/// parsed, and the error points at the findIndex name.
		/// </summary>
		private QueryJsAstNode ParseFindIndexFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			List<string> list;
			QueryJsAstNode filterExpression = this.ParseArrowFunctionArgument(out list, parseOptions);
			if (list.Count < 1 || list.Count > 3)
			{
				throw new QueryJsException(sourceIndex, "Between 1 and 3 parameters must be specified in the function provided to findIndex.");
			}
			return new QueryJsFindIndexFunction(sourceIndex, subject, filterExpression, list.ToArray());
		}

		/// <summary>
		/// Exactly one argument is read, so a second argument, as in concat(a, b), is reported as a
		/// trailing comma.
		/// </summary>
		private QueryJsFunction ParseConcatFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			List<QueryJsAstNode> arguments = this.ParseFunctionArguments(1, 1, parseOptions);
			return new QueryJsConcatFunction(sourceIndex, subject, arguments);
		}

		/// <summary>
		/// The pattern is parsed with the caller's options, and then ',' is required. The second
		/// argument counts as a callback only in the form name =&gt; body, as in s.replace(/a/g, m
		/// =&gt; m.toUpperCase()). Otherwise it is a plain expression and the parameter list is
		/// empty.
		/// </summary>
		private QueryJsFunction ParseReplaceFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			QueryJsAstNode pattern = this.ParseStatement(parseOptions, false);
			if (this.tokenTracker.CurrentTokenText != ",")
			{
				throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ','");
			}
			this.tokenTracker.Advance();
			List<string> list;
			QueryJsAstNode replaceWith;
			// Three tokens must follow the current one: '=', '>' and the first token of the body.
			if (this.tokenTracker.CurrentTokenIndex + 3 < this.tokenTracker.TokenCount && this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex + 1).Text == "=" && this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex + 2).Text == ">")
			{
				replaceWith = this.ParseArrowFunctionArgument(out list, parseOptions);
			}
			else
			{
				list = new List<string>(0);
				replaceWith = this.ParseStatement(parseOptions, false);
			}
			return new QueryJsReplaceFunction(sourceIndex, subject, pattern, replaceWith, list.ToArray());
		}

		private QueryJsFunction ParseIncludesFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			List<QueryJsAstNode> list = this.ParseFunctionArguments(1, 2, parseOptions);
			// The optional second argument becomes undefined when absent.
			QueryJsAstNode pattern = (list.Count > 1) ? list[1] : new QueryJsLiteralUndefined(sourceIndex);
			return new QueryJsIncludesFunction(sourceIndex, subject, list[0], pattern);
		}

		private QueryJsFunction ParseToUpperCaseFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			this.ParseFunctionArguments(0, 0, parseOptions);
			return new QueryJsToUpperCaseFunction(sourceIndex, subject);
		}

		private QueryJsFunction ParseToLowerCaseFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			this.ParseFunctionArguments(0, 0, parseOptions);
			return new QueryJsToLowerCaseFunction(sourceIndex, subject);
		}

		private QueryJsAstNode ParseToStringFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			this.ParseFunctionArguments(0, 0, parseOptions);
			return new QueryJsToStringFunction(sourceIndex, subject);
		}

		private QueryJsAstNode ParseToFixedFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			List<QueryJsAstNode> list = this.ParseFunctionArguments(0, 1, parseOptions);
			// With no argument, the digit count is passed on as undefined.
			return new QueryJsToFixedFunction(sourceIndex, subject, (list.Count == 1) ? list[0] : new QueryJsLiteralUndefined(sourceIndex));
		}

		private QueryJsAstNode ParseGetImageFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			List<QueryJsAstNode> list = this.ParseFunctionArguments(5, 5, parseOptions);
			// getImage needs exactly five arguments, passed on in order.
			return new QueryJsGetImageFunction(sourceIndex, subject, list[0], list[1], list[2], list[3], list[4]);
		}

		private QueryJsAstNode ParseGetAnnotationImageFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			this.ParseFunctionArguments(0, 0, parseOptions);
			return new QueryJsGetAnnotationImageFunction(sourceIndex, subject);
		}

		private QueryJsAstNode ParseTreeToTableFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			this.ParseFunctionArguments(0, 0, parseOptions);
			return new QueryJsTreeToTableFunction(sourceIndex, subject);
		}

		private QueryJsAstNode ParseGrayScaleFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			this.ParseFunctionArguments(0, 0, parseOptions);
			return new QueryJsGrayScaleFunction(sourceIndex, subject);
		}

		private QueryJsAstNode ParseResizeFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			List<QueryJsAstNode> list = this.ParseFunctionArguments(2, 2, parseOptions);
			return new QueryJsResizeFunction(sourceIndex, subject, list[0], list[1]);
		}

		private QueryJsAstNode ParseExecFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			List<QueryJsAstNode> list = this.ParseFunctionArguments(1, 1, parseOptions);
			return new QueryJsExecFunction(sourceIndex, subject, list[0]);
		}

		/// <summary>
		/// Takes one arrow function of 1 to 3 parameters; the count error points at the filter
		/// name.
		/// </summary>
		private QueryJsAstNode ParseFilterFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			List<string> list;
			QueryJsAstNode filterExpression = this.ParseArrowFunctionArgument(out list, parseOptions);
			if (list.Count < 1 || list.Count > 3)
			{
				throw new QueryJsException(sourceIndex, "Between 1 and 3 parameters must be specified in the function provided to filter.");
			}
			return new QueryJsFilterFunction(sourceIndex, subject, filterExpression, list.ToArray());
		}

		/// <summary>
		/// Same rule as filter, 1 to 3 parameters; the error text shows both accepted forms of the
		/// arrow function.
		/// </summary>
		private QueryJsAstNode ParseMapFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			List<string> list;
			QueryJsAstNode mapExpression = this.ParseArrowFunctionArgument(out list, parseOptions);
			if (list.Count < 1 || list.Count > 3)
			{
				throw new QueryJsException(sourceIndex, "Between 1 and 3 parameters must be specified in the function provided to map. Example:  [0, 1].map(x=>x+1)   The required parameter is named 'x' in that example. Example 2:  [0, 1].map((value, index, array) => value * index)");
			}
			return new QueryJsMapFunction(sourceIndex, subject, mapExpression, list.ToArray());
		}

		/// <summary>
		/// With empty parentheses, a compare function on parameters x and y is built: x.toString()
		/// &lt; y.toString() ? -1 : (x.toString() &gt; y.toString() ? 1 : 0). Elements are
		/// therefore compared by their string forms, and the two toString nodes are shared by both
		/// tests. An explicit compare function must have exactly two parameters.
		/// </summary>
		private QueryJsAstNode ParseSortFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			QueryJsAstNode sortingExpression;
			string[] array;
			if (this.tokenTracker.CurrentTokenText == ")")
			{
				int currentSourceIndex = this.tokenTracker.CurrentSourceIndex;
				array = new string[] { "x", "y" };
				QueryJsLiteralNumber queryJsLiteralNumber = new QueryJsLiteralNumber(currentSourceIndex, -1.0);
				QueryJsLiteralNumber queryJsLiteralNumber2 = new QueryJsLiteralNumber(currentSourceIndex, 0.0);
				QueryJsLiteralNumber queryJsLiteralNumber3 = new QueryJsLiteralNumber(currentSourceIndex, 1.0);
				QueryJsToStringFunction lhs = new QueryJsToStringFunction(currentSourceIndex, new QueryJsVariable(currentSourceIndex, array[0]));
				QueryJsToStringFunction rhs = new QueryJsToStringFunction(currentSourceIndex, new QueryJsVariable(currentSourceIndex, array[1]));
				QueryJsLessThanOperator condition = new QueryJsLessThanOperator(currentSourceIndex, lhs, rhs);
				QueryJsGreaterThanOperator condition2 = new QueryJsGreaterThanOperator(currentSourceIndex, lhs, rhs);
				sortingExpression = new QueryJsConditionalOperator(currentSourceIndex, condition, queryJsLiteralNumber, new QueryJsConditionalOperator(currentSourceIndex, condition2, queryJsLiteralNumber3, queryJsLiteralNumber2));
			}
			else
			{
				List<string> parameters;
				sortingExpression = this.ParseArrowFunctionArgument(out parameters, parseOptions);
				array = parameters.ToArray();
				if (array.Length != 2)
				{
					throw new QueryJsException(sourceIndex, "2 parameters must be specified in the compare function that is provided to sort.");
				}
			}
			return new QueryJsSortFunction(sourceIndex, subject, sortingExpression, array);
		}

		/// <summary>
		/// The callback needs 2 to 4 parameters. An initial value may follow after ','; it is
		/// parsed with the caller's options, without the callback's parameters in scope. Without
		/// one, undefined is passed.
		/// </summary>
		private QueryJsAstNode ParseReduceFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			List<string> list;
			QueryJsAstNode reduceFunction = this.ParseArrowFunctionArgument(out list, parseOptions);
			if (list.Count < 2 || list.Count > 4)
			{
				throw new QueryJsException(sourceIndex, "Between 2 and 4 parameters must be specified in the function provided to reduce.");
			}
			QueryJsAstNode initialValue;
			if (this.tokenTracker.CurrentTokenText == ",")
			{
				this.tokenTracker.Advance();
				initialValue = this.ParseStatement(parseOptions, false);
			}
			else
			{
				initialValue = new QueryJsLiteralUndefined(sourceIndex);
			}
			return new QueryJsReduceFunction(sourceIndex, subject, reduceFunction, list.ToArray(), initialValue);
		}

		private QueryJsAstNode ParseReverseFunction(int sourceIndex, QueryJsAstNode subject)
		{
			return new QueryJsReverseFunction(sourceIndex, subject);
		}

		private QueryJsAstNode ParseGetRowsFunction(int sourceIndex, QueryJsAstNode subject)
		{
			return new QueryJsGetRowsFunction(sourceIndex, subject);
		}

		/// <summary>
		/// Reads param =&gt; body or (p1, p2) =&gt; body. Parameters are collected until '=' or
		/// ')', each checked by ValidateParameterName. The body is parsed from scratch with
		/// operators on, no stop token and floor -1, so x =&gt; x &gt; 1 puts the whole comparison
		/// in the body. The body also sees the enclosing arrows' parameters: in rows.map(r =&gt;
		/// r.items.filter(i =&gt; i == r.x)), the inner body can use r and i.
		/// </summary>
		private QueryJsAstNode ParseArrowFunctionArgument(out List<string> parameters, QueryJsParser.ParseOptions parseOptions)
		{
			parameters = new List<string>();
			bool isUnparenthesized = this.tokenTracker.CurrentTokenText != "(";
			if (!isUnparenthesized)
			{
				this.tokenTracker.Advance();
			}
			// Empty parentheses, as in () => 1, give zero parameters, which each caller then
			// rejects with its own count message.
			while (this.tokenTracker.CurrentTokenText != "=" && this.tokenTracker.CurrentTokenText != ")")
			{
				string currentTokenText = this.tokenTracker.CurrentTokenText;
				this.ValidateParameterName(currentTokenText, this.tokenTracker.CurrentSourceIndex);
				this.tokenTracker.Advance();
				parameters.Add(currentTokenText);
				if (isUnparenthesized)
				{
					if (this.tokenTracker.CurrentTokenText == ",")
					{
						throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Unexpected ','. To specify more than one parameter, use parenthesis. Example: (param1, param2)");
					}
				}
				else
				{
					if (this.tokenTracker.CurrentTokenText != ",")
					{
						break;
					}
					this.tokenTracker.Advance();
				}
			}
			if (!isUnparenthesized)
			{
				if (this.tokenTracker.CurrentTokenText != ")")
				{
					throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ')'");
				}
				this.tokenTracker.Advance();
			}
			// Moves past the '=' of '=>'.
			this.tokenTracker.Advance();
			if (this.tokenTracker.CurrentTokenText != ">")
			{
				throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected '>'");
			}
			this.tokenTracker.Advance();
			// Concat with ToList builds a new list, so these parameters are in scope only for this
			// body and the caller's list stays as it was.
			return this.ParseStatement(new QueryJsParser.ParseOptions(true, null, -1, parseOptions.AllowedVariableNames.Concat(parameters).ToList<string>()), false);
		}

		/// <summary>
		/// ParseStatement tests built-in variables, subject-free function names and object type
		/// names before it looks at parameters, so a parameter with such a name could never be read
		/// as a variable. Those names, the contextual function names and 'item' are refused when
		/// declared.
		/// </summary>
		private void ValidateParameterName(string parameterName, int sourceIndex)
		{
			if (QueryJsTokens.SpecialVariableNames.Contains(parameterName))
			{
				throw new QueryJsException(sourceIndex, "Function parameter '" + parameterName + "' has the same name as a built-in variable.");
			}
			if (this.nonContextualFunctionNames.Contains(parameterName))
			{
				throw new QueryJsException(sourceIndex, "Function parameter '" + parameterName + "' has the same name as a function.");
			}
			if (this.contextualFunctionNames.Contains(parameterName))
			{
				throw new QueryJsException(sourceIndex, "Function parameter '" + parameterName + "' has the same name as a function.");
			}
			if (this.objectTypeNames.Contains(parameterName))
			{
				throw new QueryJsException(sourceIndex, "Function parameter '" + parameterName + "' has the same name as an object type.");
			}
			if (parameterName == "item")
			{
				throw new QueryJsException(sourceIndex, "Function parameter '" + parameterName + "' cannot be named 'item'.");
			}
		}

		private QueryJsAstNode ParseGetFunction(string functionName, int sourceIndex, QueryJsAstNode subject)
		{
			// Drops 'get', lowercases the next letter and keeps the rest: getComponent gives
			// component, getComponentInstance gives componentInstance, getGdt gives gdt. An
			// unknown type raises a plain Exception, not QueryJsException.
			DynamicObjectTypeId objectTypeId = QueryJsHelpers.GetObjectTypeId(functionName[3].ToString(CultureInfo.InvariantCulture).ToLowerInvariant() + functionName.Substring(4));
			if (objectTypeId == DynamicObjectTypeId.InvalidId)
			{
				throw new Exception("Unsupported function '" + functionName + "' at " + sourceIndex);
			}
			return new QueryJsFollowObjectReferenceFunction(sourceIndex, subject, objectTypeId);
		}

		private QueryJsAstNode ParseGetAttributeNamesFunction(string functionName, int sourceIndex)
		{
			// Also removes the 14-character suffix 'AttributeNames': Length - 18 accounts for 3
			// for 'get', 1 for the lowercased letter and 14 for the suffix.
			// getComponentAttributeNames (26 characters) keeps 8, 'omponent', giving component;
			// getGdtAttributeNames (20) keeps 'dt', giving gdt.
			DynamicObjectTypeId objectTypeId = QueryJsHelpers.GetObjectTypeId(functionName[3].ToString(CultureInfo.InvariantCulture).ToLowerInvariant() + functionName.Substring(4, functionName.Length - 18));
			if (objectTypeId == DynamicObjectTypeId.InvalidId)
			{
				throw new Exception("Unsupported function '" + functionName + "' at " + sourceIndex);
			}
			return new QueryJsGetAttributeNamesFunction(sourceIndex, objectTypeId);
		}

		/// <summary>
		/// Takes exactly one argument, the value to raise.
		/// </summary>
		private QueryJsAstNode ParseThrowFunction(int sourceIndex, QueryJsParser.ParseOptions parseOptions)
		{
			List<QueryJsAstNode> list = this.ParseFunctionArguments(1, 1, parseOptions);
			return new QueryJsThrowFunction(sourceIndex, list[0]);
		}

		/// <summary>
		/// Reads between the minimum and maximum number of comma-separated arguments and leaves ')'
		/// for the caller. While more arguments are required, a ',' must follow each one. Once the
		/// minimum is met, ')' or a missing ',' ends the list. A comma consumed as the last step is
		/// a trailing comma and fails: toFixed(2,) stops at its maximum right after the comma, and
		/// includes(a,) breaks at ')' with the comma still recorded.
		/// </summary>
		private List<QueryJsAstNode> ParseFunctionArguments(int minimumNumberOfArguments, int maximumNumberOfArguments, QueryJsParser.ParseOptions parseOptions)
		{
			QueryJsToken queryJsToken = null;
			List<QueryJsAstNode> list = new List<QueryJsAstNode>(minimumNumberOfArguments);
			for (int i = 0; i < maximumNumberOfArguments; i++)
			{
				// True while this argument is not the last required one; for resize, with both
				// limits at 2, it is true only for the first argument.
				bool moreArgumentsRequired = i + 1 < minimumNumberOfArguments;
				if (!moreArgumentsRequired && this.tokenTracker.CurrentTokenText == ")")
				{
					break;
				}
				// Each argument gets operators on, no stop token and floor -1, but keeps the
				// parameters in scope, so an argument inside an arrow body can use that arrow's
				// parameters.
				QueryJsAstNode item = this.ParseStatement(new QueryJsParser.ParseOptions(true, null, -1, parseOptions.AllowedVariableNames), false);
				// Cleared after each argument, so only a comma read as the final step survives the
				// loop.
				queryJsToken = null;
				list.Add(item);
				if (moreArgumentsRequired)
				{
					if (this.tokenTracker.CurrentTokenText != ",")
					{
						throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ',' at " + this.tokenTracker.CurrentSourceIndex);
					}
				}
				else if (this.tokenTracker.CurrentTokenText != ",")
				{
					break;
				}
				queryJsToken = this.tokenTracker.CurrentToken;
				this.tokenTracker.Advance();
			}
			if (queryJsToken != null && queryJsToken.Text == ",")
			{
				throw new QueryJsException(queryJsToken.SourceIndex, "Trailing comma after function arguments not allowed at " + queryJsToken.SourceIndex);
			}
			int sourceIndex = this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex - 1).SourceIndex;
			// Reached when ')' comes before the minimum, as in exec(), which breaks with no
			// argument and fails here with 'Expected at least 1'.
			if (list.Count < minimumNumberOfArguments)
			{
				throw new QueryJsException(sourceIndex, string.Concat(new object[]
				{
					"Expected at least ",
					minimumNumberOfArguments,
					" arguments at ",
					sourceIndex
				}));
			}
			if (list.Count > maximumNumberOfArguments)
			{
				throw new QueryJsException(sourceIndex, string.Concat(new object[]
				{
					"Expected at most ",
					maximumNumberOfArguments,
					" arguments at ",
					sourceIndex
				}));
			}
			return list;
		}

		private QueryJsFunction ParseSubstringFunction(int sourceIndex, QueryJsAstNode subject, QueryJsParser.ParseOptions parseOptions)
		{
			// One or two arguments, passed on as a list.
			List<QueryJsAstNode> arguments = this.ParseFunctionArguments(1, 2, parseOptions);
			return new QueryJsSubstringFunction(sourceIndex, subject, arguments);
		}

		/// <summary>
		/// Parses '(' expression ')' into a group node. Inside, ')' is the stop token, so operator
		/// parsing halts at the closing parenthesis. After the group, chaining and operators are
		/// always on, but the caller's floor still applies: in 2 * (3) + 4 the group is the right
		/// operand of '*' with floor 14, so '+' (13) is left to the outer loop.
		/// </summary>
		private QueryJsAstNode ParseGroup(QueryJsParser.ParseOptions parseOptions)
		{
			int currentSourceIndex = this.tokenTracker.CurrentSourceIndex;
			if (this.tokenTracker.GetNextTokenAndAdvance() != "(")
			{
				throw new QueryJsException(currentSourceIndex, "No grouping '(' found at " + currentSourceIndex);
			}
			QueryJsGroup queryJsGroup = new QueryJsGroup(currentSourceIndex, this.ParseStatement(new QueryJsParser.ParseOptions(true, ")", -1, parseOptions.AllowedVariableNames), false));
			if (!this.tokenTracker.PastEndOfTokens)
			{
				if (this.tokenTracker.CurrentTokenText != ")")
				{
					throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected end of grouping ')' at " + this.tokenTracker.CurrentSourceIndex);
				}
				this.tokenTracker.Advance();
			}
			else if (this.tokenTracker.GetToken(this.tokenTracker.TokenCount - 1).Text != ")")
			{
				throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected end of grouping ')' at " + this.tokenTracker.CurrentSourceIndex);
			}
			return this.ParseChainedFunction(queryJsGroup, new QueryJsParser.ParseOptions(true, parseOptions.StopChainingOperatorsAtToken, parseOptions.MinOperatorPrecedence, parseOptions.AllowedVariableNames));
		}

		/// <summary>
		/// Returns null without moving when the current token starts no literal, which is how
		/// ParseStatement and ParseLiteralArray tell literals from other forms. Numbers are parsed
		/// with the invariant culture.
		/// </summary>
		private QueryJsLiteral ParseLiteral()
		{
			string currentTokenText = this.tokenTracker.CurrentTokenText;
			int currentSourceIndex = this.tokenTracker.CurrentSourceIndex;
			if (currentTokenText == "null")
			{
				this.tokenTracker.Advance();
				return new QueryJsLiteralNull(currentSourceIndex);
			}
			if (currentTokenText == "undefined")
			{
				this.tokenTracker.Advance();
				return new QueryJsLiteralUndefined(currentSourceIndex);
			}
			if (currentTokenText == "true")
			{
				this.tokenTracker.Advance();
				return new QueryJsLiteralBoolean(currentSourceIndex, true);
			}
			if (currentTokenText == "false")
			{
				this.tokenTracker.Advance();
				return new QueryJsLiteralBoolean(currentSourceIndex, false);
			}
			double number;
			if (double.TryParse(currentTokenText, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
			{
				// A number followed by '.' and an all-digit token is joined into one decimal: '3'
				// '.' '14' gives 3.14 and moves three tokens. In 2.5.toFixed(1), the 2.5 is joined
				// and the second '.' is left for chaining; in 2.toFixed(1), only 2 is taken.
				if (this.tokenTracker.CurrentTokenIndex + 2 < this.tokenTracker.TokenCount && this.tokenTracker.NextTokenText == "." && this.ContainsOnlyNumberDigits(this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex + 2)))
				{
					double value = 0.0;
					// This parse uses the invariant culture, like the parse above, so the joined
					// text with '.' does not depend on the thread culture.
					if (double.TryParse(currentTokenText + "." + this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex + 2).Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
					{
						number = value;
						this.tokenTracker.CurrentTokenIndex += 3;
					}
				}
				else
				{
					this.tokenTracker.Advance();
				}
				return new QueryJsLiteralNumber(currentSourceIndex, number);
			}
			// The opening quote is a token of its own, and the same quote character must close the
			// string.
			if (currentTokenText == "\"")
			{
				return this.ParseLiteralString("\"", currentSourceIndex);
			}
			if (currentTokenText == "'")
			{
				return this.ParseLiteralString("'", currentSourceIndex);
			}
			if (currentTokenText == "[")
			{
				return this.ParseLiteralArray(currentSourceIndex);
			}
			return null;
		}

		private QueryJsLiteralString ParseLiteralString(string enclosingQuoteChar, int sourceIndex)
		{
			this.tokenTracker.Advance();
			string value = this.GatherStringLiteral(enclosingQuoteChar);
			QueryJsLiteralString result = new QueryJsLiteralString(sourceIndex, value);
			if (this.tokenTracker.CurrentTokenText != enclosingQuoteChar)
			{
				throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "String literal only partially enclosed in quotes at character " + this.tokenTracker.CurrentSourceIndex);
			}
			this.tokenTracker.Advance();
			return result;
		}

		/// <summary>
		/// Appends token texts until the closing quote. A backslash token is dropped and the token
		/// after it is appended as it is, so a backslash before the quote puts the quote into the
		/// string. With no closing quote, reading past the last token raises 'Unexpected end of
		/// statement'.
		/// </summary>
		private string GatherStringLiteral(string enclosingQuoteChar)
		{
			string str = "";
			while (this.tokenTracker.CurrentTokenText != enclosingQuoteChar)
			{
				if (this.tokenTracker.CurrentTokenText == "\\")
				{
					this.tokenTracker.Advance();
				}
				str += this.tokenTracker.GetNextTokenAndAdvance();
			}
			return str;
		}

		/// <summary>
		/// Items may only be literals, including nested arrays since ParseLiteral handles '[';
		/// variables and expressions fail. Items are separated by ','. A comma just before ']' is
		/// accepted, so [1, 2,] has two items, and [] gives an empty array.
		/// </summary>
		private QueryJsLiteralArray ParseLiteralArray(int arraySourceIndex)
		{
			List<QueryJsLiteral> list = new List<QueryJsLiteral>();
			this.tokenTracker.Advance();
			while (this.tokenTracker.MoreTokens && this.tokenTracker.CurrentTokenText != "]")
			{
				int currentSourceIndex = this.tokenTracker.CurrentSourceIndex;
				QueryJsLiteral queryJsLiteral = this.ParseLiteral();
				if (queryJsLiteral == null)
				{
					throw new QueryJsException(currentSourceIndex, "Only literals are allowed inside of literal arrays.");
				}
				list.Add(queryJsLiteral);
				if (this.tokenTracker.CurrentTokenText == ",")
				{
					this.tokenTracker.Advance();
				}
				else if (this.tokenTracker.CurrentTokenText != "]")
				{
					throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ',' to separate array items.");
				}
			}
			if (this.tokenTracker.CurrentTokenText != "]")
			{
				throw new QueryJsException(arraySourceIndex, "Literal array is not closed with ']'.");
			}
			this.tokenTracker.Advance();
			return new QueryJsLiteralArray(arraySourceIndex, list.ToArray());
		}

		/// <summary>
		/// A fraction token counts as digits when int.TryParse accepts its text.
		/// </summary>
		private bool ContainsOnlyNumberDigits(QueryJsToken queryJsToken)
		{
			int parsedValue;
			return int.TryParse(queryJsToken.Text, out parsedValue);
		}

		/// <summary>
		/// Source indices count from the text after '{{{', so the marker is inserted three
		/// characters later in the wrapped statement. For '{{{a + }}}' and index 2, it goes in just
		/// before '+'.
		/// </summary>
		public static string FormatErrorAtSourceIndex(string originalStatementText, int errorSourceIndex)
		{
			return originalStatementText.Insert("{{{".Length + errorSourceIndex, "     HERE -->     ");
		}

		/// <summary>
		/// A cursor over the token array. Moving happens only through Advance or by setting
		/// CurrentTokenIndex, with no bounds check. Every read of a token past either end throws
		/// QueryJsException, which is how an unfinished statement surfaces as 'Unexpected end of
		/// statement'.
		/// </summary>
		[Obfuscation(Exclude = true)]
		private class TokenTracker
		{
			/// <summary>
			/// True once the index has moved beyond the last token; reading the current token
			/// throws from then on.
			/// </summary>
			public bool PastEndOfTokens
			{
				get
				{
					return this.CurrentTokenIndex >= this.TokenCount;
				}
			}

			/// <summary>
			/// Set once by Parse; the getter is private, so reads go through GetToken and its
			/// bounds checks.
			/// </summary>
			public QueryJsToken[] Tokens { private get; set; }

			/// <summary>
			/// Settable so that ParseLiteral can jump over the three tokens of a decimal number in
			/// one step.
			/// </summary>
			public int CurrentTokenIndex { get; set; }

			public int CurrentSourceIndex
			{
				get
				{
					return this.GetToken(this.CurrentTokenIndex).SourceIndex;
				}
			}

			public int LastSourceIndex
			{
				get
				{
					return this.GetToken(this.TokenCount - 1).SourceIndex;
				}
			}

			/// <summary>
			/// True when at least one token follows the current one, unlike PastEndOfTokens, which
			/// only tells whether a current token exists.
			/// </summary>
			public bool MoreTokens
			{
				get
				{
					return this.CurrentTokenIndex + 1 < this.TokenCount;
				}
			}

			public string NextTokenText
			{
				get
				{
					return this.GetToken(this.CurrentTokenIndex + 1).Text;
				}
			}

			public int TokenCount
			{
				get
				{
					return this.Tokens.Length;
				}
			}

			/// <summary>
			/// Returns the text of the token it moves past and throws if there is no current token.
			/// </summary>
			public string GetNextTokenAndAdvance()
			{
				string currentTokenText = this.CurrentTokenText;
				this.Advance();
				return currentTokenText;
			}

			public QueryJsToken CurrentToken
			{
				get
				{
					return this.GetToken(this.CurrentTokenIndex);
				}
			}

			public string CurrentTokenText
			{
				get
				{
					return this.CurrentToken.Text;
				}
			}

			public void Advance()
			{
				this.CurrentTokenIndex++;
			}

			/// <summary>
			/// Past the end, the error carries the last token's source index. The catch matters
			/// only for an empty array, where GetToken(-1) throws and index 0 is used instead.
			/// </summary>
			public QueryJsToken GetToken(int index)
			{
				if (index < 0)
				{
					throw new QueryJsException(0, "Unexpected end of statement at 0!");
				}
				if (index >= this.TokenCount)
				{
					QueryJsToken queryJsToken = null;
					try
					{
						queryJsToken = this.GetToken(this.TokenCount - 1);
					}
					catch (QueryJsException)
					{
					}
					int sourceIndex = (queryJsToken == null) ? 0 : queryJsToken.SourceIndex;
					throw new QueryJsException(sourceIndex, "Unexpected end of statement at " + sourceIndex + ".");
				}
				return this.Tokens[index];
			}
		}

		/// <summary>
		/// Settings for one level of the recursion; a call that needs different settings builds a
		/// new instance. DescendIntoOperators lets ParseChainedFunction go on into binary
		/// operators. StopChainingOperatorsAtToken names a token at which it must not.
		/// MinOperatorPrecedence is the floor below which TryParseOperator leaves operators to its
		/// caller. The allowed names are the arrow parameters in scope.
		/// </summary>
		[Obfuscation(Exclude = true)]
		private class ParseOptions
		{
			private readonly List<string> allowedVariableNames;

			public ParseOptions(bool descendIntoOperators, string stopChainingOperatorsAtToken, int minOperatorPrecedence, List<string> allowedVariableNames = null)
			{
				this.DescendIntoOperators = descendIntoOperators;
				this.StopChainingOperatorsAtToken = stopChainingOperatorsAtToken;
				this.MinOperatorPrecedence = minOperatorPrecedence;
				// A null list becomes an empty one, so IsAllowedVariableName and the Concat in
				// ParseArrowFunctionArgument need no null checks.
				this.allowedVariableNames = (allowedVariableNames ?? new List<string>(0));
			}

			public bool DescendIntoOperators { get; }

			public string StopChainingOperatorsAtToken { get; }

			public int MinOperatorPrecedence { get; }

			public List<string> AllowedVariableNames
			{
				get
				{
					return this.allowedVariableNames;
				}
			}

			/// <summary>
			/// An exact, case-sensitive match against the parameter names in scope.
			/// </summary>
			public bool IsAllowedVariableName(string variableName)
			{
				return this.allowedVariableNames.Contains(variableName);
			}
		}
	}
}
