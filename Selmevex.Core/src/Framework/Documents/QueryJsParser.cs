using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Parser that converts a QueryJs statement to an abstract syntax tree.
    /// </summary>
    public class QueryJsParser
    {
        /// <summary>
        /// Knows how to perform optimizations on QueryJs Abstract Syntax Trees.
        /// </summary>
        private readonly QueryJsOptimizer optimizer;

        /// <summary>
        /// List of functions whose presence should indicate a that statement is contextual and therefore requires an object as its context.
        /// </summary>
        private readonly string[] contextualFunctionNames = new[] { "getImage", "getAnnotationImage", "grayScale", "resize", "substring", "concat", "replace", "includes", "toUpperCase", "toLowerCase", "trim", "contains", "split", "join", "startsWith", "endsWith", "toString", "toFixed", "exec", "getComponent", "getComponentInstance", "getGdt", "getSupplementalGeometry", "getView", "getRows", "filter", "map", "reduce", "reverse", "sort", "findIndex", "getGdts", "treeToTable" };

        /// <summary>
        /// List of functions whose presence should indicate a that statement is not contextual but runs using dynamic objects collected from the external environment.
        /// </summary>
        private readonly string[] nonContextualFunctionNames = new[] { "throw", "link", "getWorkspaceAttributeNames", "getComponentAttributeNames", "getComponentInstanceAttributeNames", "getComponentOccurrenceAttributeNames", "getEntityAttributeNames", "getGdtAttributeNames", "getViewAttributeNames", "getSupplementalGeometryAttributeNames", "getInspectionCharacteristicAttributeNames", "getProcessStepAttributeNames", "getComponents", "getComponentInstances", "getComponentOccurrences", "getEntities", "getGdts", "getViews", "getSupplementalGeometries", "getInspectionCharacteristics", "getProcessSteps", "getDocuments", "getDocumentPages", "getDocumentAttributeNames", "getDocumentPageAttributeNames" };

        /// <summary>
        /// List of standard DynamicObjectTypes whose names can be used in QueryJss to get dynamic objects or attribute values of dynamic objects (e.g. component["Name"], view.component["Name"], gdt["Description"]).
        /// </summary>
        private readonly string[] objectTypeNames = new[] { "component", "componentInstance", "componentOccurrence", "topComponent", "topComponentInstance", "topComponentOccurrence", "gdt", "supplementalGeometry", "view", "workspace", "inspectionCharacteristic", "processStep", "entity", "document", "documentPage" };

        /// <summary>
        /// Contains details about the current token being parsed and keeps track of position through the token array.
        /// </summary>
        private TokenTracker tokenTracker;



        /// <summary>
        /// Instantiates a QueryJsParser.
        /// <param name="optimizer">Optional optimizer to run the AST through after parsing has completed.</param></summary>
        public QueryJsParser(QueryJsOptimizer optimizer)
        {
            // May be null; Parse then returns the tree unoptimized.
            this.optimizer = optimizer;
        }



        /// <summary>
        /// Parses the given statement into an abstract syntax tree.
        /// </summary>
        /// <param name="text">Query JS statement to parse.</param>
        /// <returns>An AST representing the parsed query JS statement.</returns>
        public QueryJsAstNode Parse(string text)
        {
            // Trim the markup from the QueryJS statement.
            if (!text.StartsWith("{{{") || !text.EndsWith("}}}"))
                throw new QueryJsException(0, "Statement does not include qualifying pattern.");

            // Strips the three-brace markers from both ends. "{{{a}}}" has length 7, so
            // Substring(3, 1) leaves "a". Source indexes from here on are relative to the stripped
            // text, which is why FormatErrorAtSourceIndex adds 3 back.
            text = text.Substring(3, text.Length - 6);

            // Tokenize the text.
            QueryJsTokenizer tokenizer = new QueryJsTokenizer();
            List<QueryJsToken> tokens = tokenizer.Tokenize(text);

            // "{{{}}}", or only white space between the braces, yields no tokens and gives an
            // empty statement node, not an error.
            if (tokens.Count == 0)
                return new QueryJsEmptyStatement(0);

            // The tracker is an instance field, so one parser instance must not run two Parse
            // calls at the same time.
            this.tokenTracker = new TokenTracker { CurrentTokenIndex = 0, Tokens = tokens.ToArray() };

            // Parse the statement.
            QueryJsAstNode result = this.ParseStatement(new ParseOptions(true, null, -1), false);
            // Anything the statement parse left unconsumed is an error. For example, two values
            // side by side with no operator between them.
            if (!this.tokenTracker.PastEndOfTokens)
                throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Unrecognized token(s) at " + this.tokenTracker.CurrentSourceIndex);

            // The optimizer is optional; without it the raw tree is returned.
            if (this.optimizer != null)
                return this.optimizer.Optimize(result);

            return result;
        }

        /// <summary>
        /// Parses the next statement found in the stream of tokens.
        /// </summary>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <param name="allowUnquotedStringLiteral">Whether to allow an unquoted Literal String to be returned.</param>
        /// <returns>An AST node representing the parsed statement.</returns>
        private QueryJsAstNode ParseStatement(ParseOptions parseOptions, bool allowUnquotedStringLiteral)
        {
            // Check for a literal (e.g. number, string, true, false, null, undefined).
            QueryJsLiteral literal = this.ParseLiteral();
            // A literal may still carry accessors and operators, e.g. "abc".toUpperCase() or 1 +
            // 2.
            if (literal != null)
                return this.ParseChainedFunction(literal, parseOptions);

            string tokenText = this.tokenTracker.CurrentTokenText;
            int sourceIndex = this.tokenTracker.CurrentSourceIndex;

            // Check for an object type.
            if (this.objectTypeNames.Contains(tokenText))
                return this.ParseObjectType(parseOptions, tokenText, sourceIndex);

            // Check for regular expression Literal.
            if (tokenText == "/")
            {
                QueryJsRegExp regexLiteral = this.ParseRegExp();
                if (regexLiteral != null)
                    return this.ParseChainedFunction(regexLiteral, parseOptions);
            }

            // Check for new.
            if (tokenText == "new")
                return this.ParseNew(parseOptions, sourceIndex);

            // Check for non-contextual function.
            if (this.nonContextualFunctionNames.Contains(tokenText))
                return this.TryParseGlobalChainedFunction(parseOptions);

            // Check for grouping.
            if (tokenText == "(")
                return this.ParseGroup(parseOptions);

            // Built-in variable names are checked before allowed variable names.
            // ValidateParameterName also keeps parameters from reusing them.
            if (QueryJsTokens.SpecialVariableNames.Contains(tokenText))
            {
                this.tokenTracker.Advance();
                return this.ParseChainedFunction(new QueryJsBuiltInVariable(sourceIndex, tokenText), parseOptions);
            }

            // Check for variable
            if (parseOptions.IsAllowedVariableName(tokenText))
            {
                this.tokenTracker.Advance();
                return this.ParseChainedFunction(new QueryJsVariable(sourceIndex, tokenText), parseOptions);
            }

            // Check for the special word "item" which is a more generic means of working with the context object.
            if (tokenText == "item")
            {
                this.tokenTracker.Advance();
                return this.ParseChainedFunction(new QueryJsGenericItemObjectContext(sourceIndex), parseOptions);
            }

            // Look for math operator.
            if (tokenText == "-" || tokenText == "+" || tokenText == "!" || tokenText == "<" || tokenText == ">")
                return this.TryParseOperator(null, parseOptions);

            // Allow the unquoted string literal if it's the only thing in its condition (which is passed in via allowUnquotedStringLiteral).
            if (!allowUnquotedStringLiteral)
                throw new QueryJsException(sourceIndex, "Parse error at " + sourceIndex);

            // An unquoted string literal must not begin with a special character, so stray
            // punctuation is reported at its position instead of being read as text.
            if (tokenText.Length > 0 && QueryJsTokenizer.IsSpecialCharacter(tokenText[0]))
                throw new QueryJsException(sourceIndex, "Special character '" + tokenText[0] + "' is not allowed at " + sourceIndex);

            QueryJsLiteralString result = new QueryJsLiteralString(sourceIndex, tokenText);
            this.tokenTracker.Advance();

            return result;
        }

        /// <summary>
        /// Parses the next new statement found in the stream of tokens.
        /// </summary>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <param name="sourceIndex">Where in the QueryJs statement the new statement starts.</param>
        /// <returns>An AST node representing the parsed statement.</returns>
        private QueryJsAstNode ParseNew(ParseOptions parseOptions, int sourceIndex)
        {
            // "new"
            this.tokenTracker.Advance();

            // Object type name.
            if (this.tokenTracker.CurrentTokenText != "RegExp")
                throw new QueryJsException(sourceIndex, "Unsupported object type constructor at " + sourceIndex);

            // Advance past object type name.
            this.tokenTracker.Advance();

            // Verify "("
            if (this.tokenTracker.CurrentTokenText != "(")
                throw new QueryJsException(sourceIndex, "Expected '(' at " + sourceIndex);

            // Advance past "("
            this.tokenTracker.Advance();

            // Parse the first argument (which is the regex pattern).
            QueryJsAstNode regexPattern = this.ParseStatement(new ParseOptions(
                true,
                parseOptions.StopChainingOperatorsAtToken,
                parseOptions.MinOperatorPrecedence,
                parseOptions.AllowedVariableNames), false);

            // Check to see if a modifier is specified as the second argument (e.g. "" or "abc" or variable reference).
            QueryJsAstNode regexModifier;
            // Only a "," directly after the pattern introduces the flags argument.
            if (this.tokenTracker.CurrentTokenText == ",")
            {
                // Advance past ","
                this.tokenTracker.Advance();

                // The flags are parsed with the caller's options unchanged.
                regexModifier = this.ParseStatement(parseOptions, false);
            }
            else // The second argument is not passed in so assume an empty string for the modifier.
                regexModifier = new QueryJsLiteralString(this.tokenTracker.CurrentSourceIndex, "");

            // Verify ")"
            if (this.tokenTracker.CurrentTokenText != ")")
                throw new QueryJsException(sourceIndex, "Expected ')' at " + sourceIndex);

            // Advance past ")"
            this.tokenTracker.Advance();

            // Build the AST node.
            QueryJsDynamicRegExp dynamicRegex = new QueryJsDynamicRegExp(sourceIndex, regexPattern, regexModifier);

            // The dynamic regex can be chained, e.g. new RegExp(p).exec(s).
            return this.ParseChainedFunction(dynamicRegex, parseOptions);
        }

        /// <summary>
        /// Parses the next object type statement found in the stream of tokens.
        /// </summary>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <param name="text">The object type name itself (without any other similar surrounding characters).</param>
        /// <param name="sourceIndex">Where in the QueryJs statement the object type statement starts.</param>
        /// <returns>An AST node representing the parsed statement.</returns>
        private QueryJsAstNode ParseObjectType(ParseOptions parseOptions, string text, int sourceIndex)
        {
            string objectTypeName = text;

            // Advance past object type name.
            this.tokenTracker.Advance();

            // An object type name must be followed by "." or "["; a bare name falls through to the
            // error at the end.
            if (this.tokenTracker.CurrentTokenText == "." || this.tokenTracker.CurrentTokenText == "[")
            {
                bool isTopComponent = false;
                // The top* names are lowered to the base type with a flag set, so they share the
                // base type's id and differ only by that flag.
                if (objectTypeName == "topComponent")
                {
                    objectTypeName = "component";
                    isTopComponent = true;
                }
                else if (objectTypeName == "topComponentInstance")
                {
                    objectTypeName = "componentInstance";
                    isTopComponent = true;
                }
                else if (objectTypeName == "topComponentOccurrence")
                {
                    objectTypeName = "componentOccurrence";
                    isTopComponent = true;
                }

                QueryJsGetDynamicObject getDynamicObjectFunction = new QueryJsGetDynamicObject(sourceIndex, QueryJsHelpers.GetObjectTypeId(objectTypeName), isTopComponent);

                // Check for refinement by attribute name.
                QueryJsAstNode refinedObject;
                if (this.tokenTracker.CurrentTokenText == "[")
                {
                    // Advance past "["
                    this.tokenTracker.Advance();

                    // Parse the attribute name.
                    QueryJsAstNode attributeName = this.ParseStatement(new ParseOptions(true, parseOptions.StopChainingOperatorsAtToken, parseOptions.MinOperatorPrecedence, parseOptions.AllowedVariableNames), false);
                    refinedObject = new QueryJsGetPropertyValue(attributeName.SourceIndex, getDynamicObjectFunction, attributeName);

                    // Check for ']'.
                    if (this.tokenTracker.CurrentTokenText != "]")
                        throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ']' at " + this.tokenTracker.CurrentSourceIndex);

                    // Advance past "]".
                    this.tokenTracker.Advance();
                }
                else // "."
                {
                    // Check functions.
                    refinedObject = this.ParseChainedFunction(getDynamicObjectFunction, parseOptions);
                    // An unchanged node means no function or property was chained after the ".".
                    // The tracker is then taken to still sit on the ".", which is skipped so the
                    // next token is read as a dot-notation attribute name.
                    if (refinedObject == getDynamicObjectFunction)
                    {
                        // Advance past '.'.
                        this.tokenTracker.Advance();

                        // Parse the attribute name.
                        int stringSourceIndex = this.tokenTracker.CurrentSourceIndex;
                        // The attribute name is the raw token text.
                        string tokenTextSansQuotes = this.tokenTracker.GetNextTokenAndAdvance();

                        // Prevent token text like 1234 and #5678 and !9101112 (if they're not surrounded by quotes, they're invalid).
                        if (tokenTextSansQuotes.Length > 0)
                        {
                            // Dot notation takes a plain name only. Names starting with a digit or
                            // special character must use brackets, e.g. component["1st"].
                            if (QueryJsTokenizer.IsSpecialCharacter(tokenTextSansQuotes[0]) || QueryJsTokenizer.IsDigit(tokenTextSansQuotes[0]))
                                throw new QueryJsException(stringSourceIndex, "Attribute names referenced using dot notation cannot start with numbers or special characters at " + stringSourceIndex + ". You need to use bracket notation [] for those.");
                        }

                        // Turn the raw token text into a Literal String.
                        QueryJsLiteralString attributeName = new QueryJsLiteralString(stringSourceIndex, tokenTextSansQuotes);

                        refinedObject = new QueryJsGetPropertyValue(attributeName.SourceIndex, getDynamicObjectFunction, attributeName);
                    }
                }

                // Check for more functions or property name refinements.
                refinedObject = this.ParseChainedFunction(refinedObject, parseOptions);

                // After an object access, a trailing "[" is treated as an error, not as a further
                // index.
                if (refinedObject != null)
                {
                    if (this.tokenTracker.PastEndOfTokens || this.tokenTracker.CurrentTokenText != "[")
                        return refinedObject;
                }
            }

            throw new QueryJsException(sourceIndex, "Object type name found without attribute name at " + sourceIndex);
        }

        /// <summary>
        /// Parses the next regular expression statement found in the stream of tokens.
        /// </summary>
        /// <returns>An AST node representing the parsed statement.</returns>
        private QueryJsRegExp ParseRegExp()
        {
            if (this.tokenTracker.CurrentTokenText == "/")
            {
                int sourceIndex = this.tokenTracker.CurrentSourceIndex;
                // The pattern is taken from the text following the opening "/" token, not rebuilt
                // from the tokens skipped below. The loop only moves the tracker to the closing
                // "/".
                string precedingText = this.tokenTracker.CurrentToken.FollowingText;

                // Advance past "/".
                this.tokenTracker.Advance();

                while (this.tokenTracker.CurrentTokenText != "/")
                {
                    this.tokenTracker.Advance();
                    if (this.tokenTracker.PastEndOfTokens)
                        throw new QueryJsException(this.tokenTracker.LastSourceIndex, "Unexpected end of regular expression at " + this.tokenTracker.LastSourceIndex);
                }

                // An empty pattern ("//") is rejected, and the error points at the opening "/".
                if (precedingText == "")
                    throw new QueryJsException(sourceIndex, "No pattern specified for regular expression at " + sourceIndex);

                // Advance past ending "/".
                this.tokenTracker.Advance();

                string modifier = "";

                // A ",", "." or ")" directly after the closing "/" means no flags (as in /a/.exec(s),
                // replace(/a/, b) or f(s, /a/)). Otherwise the next token is taken as the flag string.
                if (this.tokenTracker.CurrentTokenText != "," && this.tokenTracker.CurrentTokenText != "." && this.tokenTracker.CurrentTokenText != ")")
                    modifier = this.tokenTracker.GetNextTokenAndAdvance();

                // Only the m, i and g flags are accepted. Each character is checked, so "gi"
                // passes and "gx" fails at "x".
                for (int i = 0; i < modifier.Length; i++)
                    if (modifier[i] != 'm' && modifier[i] != 'i' && modifier[i] != 'g')
                        throw new QueryJsException(sourceIndex, "Illegal modifier '" + modifier[i] + "' in regular expression at " + sourceIndex);

                return new QueryJsCompiledRegExp(sourceIndex, precedingText, modifier);
            }

            return null;
        }

        /// <summary>
        /// Parses the next global chained function statement found in the stream of tokens.  "Global" indicates that the
        /// function statement in question is does not apply to a subject apart from itself (e.g. "getComponents()" doesn't
        /// need to be scoped to an object the way that ".getComponent()" needs to be).
        /// </summary>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the parsed statement.</returns>
        private QueryJsAstNode TryParseGlobalChainedFunction(ParseOptions parseOptions)
        {
            QueryJsAstNode firstSubject = this.TryParseFunction(null, parseOptions);
            return this.ParseChainedFunction(firstSubject, parseOptions);
        }

        /// <summary>
        /// Parses the next chained property statement found in the stream of tokens.  Chained properties can be for
        /// WorkspaceType, ComponentType, ComponentInstanceType, ComponentOccurrenceType, top ComponentType, InstanceType,
        /// OccurrenceType, GdtType, ViewType, InspectionCharacteristicType, ProcessStepType, and SupplementalGeometryType,
        /// using bracket notation (e.g. ".document[\"Name\"]" or dot notation (e.g. ".document.Name").
        /// </summary>
        /// <param name="subject">Parent that the chained property applies to.</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <param name="postFunctionToken">The token that comes after the end of a function that was detected just right before this chained property call. We pass this in because sometimes Tokens need to be "blended" and if ParseChainedProperty were reliant upon CurrentToken we wouldn't be able to accomodate the blended token.  One example is when an unquoted attribute name is found and blended together from multiple tokens, like in ".object.some attribute name") </param>
        /// <returns>An AST node representing the parsed statement.</returns>
        private QueryJsAstNode ParseChainedProperty(QueryJsAstNode subject, ParseOptions parseOptions, string postFunctionToken)
        {
            // The token passed in decides the notation, not the current token. Callers have
            // already advanced past "." or "[" when this runs.
            bool isDotNotation = postFunctionToken == ".";
            bool isBracketNotation = postFunctionToken == "[";

            int sourceIndex = this.tokenTracker.CurrentSourceIndex;

            if (isDotNotation || isBracketNotation)
            {
                QueryJsAstNode attributeName;

                if (isBracketNotation)
                {
                    // Parse the property name.
                    attributeName = this.ParseStatement(new ParseOptions(true, parseOptions.StopChainingOperatorsAtToken, parseOptions.MinOperatorPrecedence, parseOptions.AllowedVariableNames), false);

                    // Check for ']'.
                    if (this.tokenTracker.CurrentTokenText != "]")
                        throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ']' at " + this.tokenTracker.CurrentSourceIndex);

                    // Advance past "]".
                    this.tokenTracker.Advance();
                }
                else
                {
                    // Parse the attribute name.
                    int stringSourceIndex = this.tokenTracker.CurrentSourceIndex;
                    string tokenTextSansQuotes = this.tokenTracker.GetNextTokenAndAdvance();

                    // Prevent token text like 1234 and #5678 and !9101112 (if they're not surrounded by quotes, they're invalid).
                    if (tokenTextSansQuotes.Length > 0)
                    {
                        // Same dot-notation rule as in ParseObjectType: a plain name only,
                        // brackets for anything else.
                        if (QueryJsTokenizer.IsSpecialCharacter(tokenTextSansQuotes[0]) || QueryJsTokenizer.IsDigit(tokenTextSansQuotes[0]))
                            throw new QueryJsException(stringSourceIndex, "Attribute names referenced using dot notation cannot start with numbers or special characters at " + stringSourceIndex + ". You need to use bracket notation [] for those.");
                    }

                    // Turn the raw token text into a Literal String.
                    attributeName = new QueryJsLiteralString(stringSourceIndex, tokenTextSansQuotes);
                }

                // The position recorded is the first token after "." or "[".
                return new QueryJsGetPropertyValue(sourceIndex, subject, attributeName);
            }

            throw new QueryJsException(sourceIndex, "Expected property name or function after find at " + sourceIndex);
        }

        /// <summary>
        /// Parses the known function calls that were detected immediately after the piece of the query statement that was passed in.
        /// </summary>
        /// <param name="currentSubject">Query statement currently being built.</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>The query statement with any additional known functions calls chained onto it.</returns>
        private QueryJsAstNode ParseChainedFunction(QueryJsAstNode currentSubject, ParseOptions parseOptions)
        {
            // The loop keeps folding "." and "[" accessors onto the subject, and "?" counts only
            // when directly followed by "." or "[". That way a "?" that starts a conditional
            // operator is left for TryParseOperator.
            while (!this.tokenTracker.PastEndOfTokens && (this.tokenTracker.CurrentTokenText == "." || this.tokenTracker.CurrentTokenText == "[" || (this.tokenTracker.CurrentTokenText == "?" && (this.tokenTracker.NextTokenText == "." || this.tokenTracker.NextTokenText == "["))))
            {
                int optionalChainingMarkerIndex;
                // For optional chaining the "?" is consumed here and its position kept, so the
                // access parsed next can be wrapped in a null/undefined guard built at that
                // position.
                if (this.tokenTracker.CurrentTokenText == "?" && (this.tokenTracker.NextTokenText == "." || this.tokenTracker.NextTokenText == "["))
                {
                    optionalChainingMarkerIndex = this.tokenTracker.CurrentSourceIndex;
                    this.tokenTracker.Advance();
                }
                else
                    optionalChainingMarkerIndex = -1;

                string tokenText = this.tokenTracker.CurrentTokenText;

                if (tokenText == ".")
                {
                    // Advance past "."
                    this.tokenTracker.Advance();

                    // Check for known functions (e.g. substring, concat, toUpperCase).
                    QueryJsAstNode refinedSubject = this.TryParseFunction(currentSubject, parseOptions);

                    // A null result means the name after "." is not a known function. The same
                    // tokens are then re-read as a property name, so function names take priority
                    // over attribute names of the same spelling in dot notation.
                    if (refinedSubject == null)
                    {
                        if (!this.tokenTracker.PastEndOfTokens)
                        {
                            // Check for property value indexer.
                            QueryJsAstNode propertyValueGetter = this.ParseChainedProperty(currentSubject, parseOptions, tokenText);
                            if (optionalChainingMarkerIndex > -1)
                                propertyValueGetter = this.BuildNullUndefinedConditionalOperator(optionalChainingMarkerIndex, currentSubject, propertyValueGetter);

                            // Check for more functions or property name refinements.
                            return this.ParseChainedFunction(propertyValueGetter, parseOptions);
                        }
                    }
                    else
                        currentSubject = optionalChainingMarkerIndex == -1 ? refinedSubject : this.BuildNullUndefinedConditionalOperator(optionalChainingMarkerIndex, currentSubject, refinedSubject);
                }
                else if (tokenText == "[")
                {
                    // Advance past "["
                    this.tokenTracker.Advance();

                    if (!this.tokenTracker.PastEndOfTokens)
                    {
                        // Check for property value indexer.
                        QueryJsAstNode propertyValueGetter = this.ParseChainedProperty(currentSubject, parseOptions, tokenText);
                        if (optionalChainingMarkerIndex > -1)
                            propertyValueGetter = this.BuildNullUndefinedConditionalOperator(optionalChainingMarkerIndex, currentSubject, propertyValueGetter);

                        // Check for more functions or property name refinements.
                        return this.ParseChainedFunction(propertyValueGetter, parseOptions);
                    }
                }
            }

            // Operators are only picked up when the caller asked to descend into them and the
            // current token is not the caller's stop token. For example, ")" for a group or "?"
            // for a conditional branch. MoreTokens requires a token after the current one, which
            // every binary operator needs.
            if (parseOptions.DescendIntoOperators && this.tokenTracker.MoreTokens && this.tokenTracker.CurrentTokenText != parseOptions.StopChainingOperatorsAtToken)
                return this.TryParseOperator(currentSubject, parseOptions);

            return currentSubject;
        }

        /// <summary>
        /// Builds the conditional operator that accompanies optional chaining (e.g. item?.attributes || "optional chaining" results in (item.attributes != null && item.attributes != undefined ? item.attributes : null).
        /// </summary>
        /// <param name="sourceIndex">The source index of the parent node that should "own" the operator.</param>
        /// <param name="subject">The item to check for undefined or null.</param>
        /// <param name="trueExpression">The expression that should run if the subject is not undefined or null.</param>
        /// <returns>A conditional operator node with text-construct null handling.</returns>
        private QueryJsConditionalOperator BuildNullUndefinedConditionalOperator(int sourceIndex, QueryJsAstNode subject, QueryJsAstNode trueExpression)
        {
            // a?.b becomes (a !== null && a !== undefined) ? a.b : null. The subject node is
            // shared between the test and the access, not copied.
            QueryJsStrictNotEqualsOperator isNotNull = new QueryJsStrictNotEqualsOperator(sourceIndex, subject, new QueryJsLiteralNull(sourceIndex));
            QueryJsStrictNotEqualsOperator isNotUndefined = new QueryJsStrictNotEqualsOperator(sourceIndex, subject, new QueryJsLiteralUndefined(sourceIndex));

            QueryJsLogicalAndOperator isNotNullOrUndefined = new QueryJsLogicalAndOperator(sourceIndex, isNotNull, isNotUndefined);

            // The fallback is always null, even when the subject was undefined.
            return new QueryJsConditionalOperator(sourceIndex, isNotNullOrUndefined, trueExpression, new QueryJsLiteralNull(sourceIndex));
        }

        /// <summary>
        /// Parses the next operator (e.g. "+") statement found in the stream of tokens.
        /// </summary>
        /// <param name="lhs">The query statement appearing before the operator in the stream of tokens.</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the parsed statement..</returns>
        private QueryJsAstNode TryParseOperator(QueryJsAstNode lhs, ParseOptions parseOptions)
        {
            if (this.tokenTracker.PastEndOfTokens)
                return lhs;

            string operatorName = this.PeekOperatorName();

            int currentSourceIndex = this.tokenTracker.CurrentSourceIndex;
            // MinOperatorPrecedence of -1 lets every operator in; a higher value lets a nested
            // call stop at weaker operators and return its result to the caller. For "a + b * c",
            // the rhs parse for "+" starts at 13, so the "*" (14) is handled inside that level.
            while (operatorName != null && (lhs == null || this.GetOperatorPrecedence(-1, operatorName) >= parseOptions.MinOperatorPrecedence))
            {
                // The current operator name is kept separately because operatorName is overwritten
                // by the look-ahead for the next operator below.
                string currentOperatorName = operatorName;

                // Advance past the operator depending upon its length in characters.
                for (int i = 0; i < currentOperatorName.Length; i++)
                    this.tokenTracker.Advance();

                // Check for two operators directly after one another.
                string nextPeekAfterProceedingOperator = this.PeekOperatorName();
                // Two operators in a row are an error unless the second can start an operand. "!",
                // "+" and "-" can be prefix operators (a && !b, a * -b), and "/" can open a
                // regular expression literal.
                if (nextPeekAfterProceedingOperator != null && nextPeekAfterProceedingOperator != "!" && nextPeekAfterProceedingOperator != "+" && nextPeekAfterProceedingOperator != "-" && nextPeekAfterProceedingOperator != "/")
                    throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Extra operator '" + nextPeekAfterProceedingOperator + "' found at " + currentSourceIndex);

                // Parse the value to the right of the operator.
                QueryJsAstNode rhs = this.ParseStatement(new ParseOptions(false, parseOptions.StopChainingOperatorsAtToken, this.GetOperatorPrecedence(-1, currentOperatorName), parseOptions.AllowedVariableNames), false);

                // Look for additional operators of a higher precedence.
                operatorName = this.PeekOperatorName();
                // Only strictly higher precedence pulls the rhs deeper, so equal precedence stays
                // left-associative. For "a - b - c", the second "-" is not above the first, so the
                // result is (a - b) - c.
                while (operatorName != null && this.GetOperatorPrecedence(-1, operatorName) > this.GetOperatorPrecedence(-1, currentOperatorName))
                {
                    // The nested call starts at the stronger operator's precedence, so it keeps
                    // consuming operators at that level or above. For "a + b * c * d" it builds (b
                    // * c) * d before returning to "+".
                    rhs = this.TryParseOperator(rhs, new ParseOptions(parseOptions.DescendIntoOperators, parseOptions.StopChainingOperatorsAtToken, this.GetOperatorPrecedence(-1, operatorName), parseOptions.AllowedVariableNames));
                    operatorName = this.PeekOperatorName();
                }

                // With lhs null (a prefix "-", "+" or "!" reached from ParseStatement) the node is
                // built with a null left side. "!" keeps only rhs.
                lhs = this.CreateOperator(currentOperatorName, lhs, rhs, currentSourceIndex, parseOptions);

                // Special case for conditional operator (since with all other operations
                // the right hand side will hit the check above for another operator to
                // evaluate first, but in conditional operators, the right hand side needs
                // to be evaled first.
                if (currentOperatorName == "?")
                    operatorName = this.PeekOperatorName();
            }

            return lhs;
        }

        /// <summary>
        /// Creates the AST operator node for the matching operator name provided.
        /// </summary>
        /// <param name="op">Name of the operator to build an AST node for (e.g. "*").</param>
        /// <param name="lhs">Left-hand side of the operator.</param>
        /// <param name="rhs">Right-hand side of the operator.</param>
        /// <param name="sourceIndex">Where in the QueryJS statement the operator starts.</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>AST node that represents the operator statement.</returns>
        private QueryJsAstNode CreateOperator(string op, QueryJsAstNode lhs, QueryJsAstNode rhs, int sourceIndex, ParseOptions parseOptions)
        {
            switch (op)
            {
                case "===":
                    return new QueryJsStrictEqualsOperator(sourceIndex, lhs, rhs);
                case "==":
                    return new QueryJsEqualsOperator(sourceIndex, lhs, rhs);
                case "!==":
                    return new QueryJsStrictNotEqualsOperator(sourceIndex, lhs, rhs);
                case "!=":
                    return new QueryJsNotEqualsOperator(sourceIndex, lhs, rhs);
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
                    // When the true branch stopped on a nested "?" instead of ":", that inner
                    // conditional is parsed first with "?" as its stop token. The ":" found next
                    // then belongs to this outer conditional.
                    if (this.tokenTracker.CurrentTokenText != ":")
                    {
                        // This means we need to evaluate what comes after the ? before we evaluate
                        // the statement after the :
                        if (this.tokenTracker.CurrentTokenText == "?")
                            rhs = this.TryParseOperator(rhs, new ParseOptions(parseOptions.DescendIntoOperators, "?", parseOptions.MinOperatorPrecedence, parseOptions.AllowedVariableNames));
                        else
                            throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ':' in conditional operator at " + this.tokenTracker.CurrentSourceIndex);
                    }
                    // advance past the :
                    this.tokenTracker.Advance();

                    // The false branch uses the caller's stop token, so a following conditional is
                    // chained inside it, which keeps conditionals right-associative.
                    QueryJsAstNode ifFalse = this.ParseStatement(new ParseOptions(parseOptions.DescendIntoOperators, parseOptions.StopChainingOperatorsAtToken, parseOptions.MinOperatorPrecedence, parseOptions.AllowedVariableNames), false);
                    return new QueryJsConditionalOperator(sourceIndex, lhs, rhs, ifFalse);
            }

            throw new QueryJsException(sourceIndex, "Operator '" + op + "' not supported at " + sourceIndex);
        }

        /// <summary>
        /// Peek at the next token by which to try to determine what the user meant to try to parse as an operator.
        /// </summary>
        /// <returns>The name of the potential operator, or <c>null</c>.</returns>
        /// <remarks>
        /// This is meant to determine whether next tokens might combine together to form a multi-character operator.
        /// </remarks>
        private string PeekOperatorName()
        {
            string operatorName = null;

            if (!this.tokenTracker.PastEndOfTokens)
            {
                string tokenText = this.tokenTracker.CurrentTokenText;

                // be sure not to run off the tokens length since we're checking
                // for two char ops
                int lenRemaining = this.tokenTracker.TokenCount - 1 - this.tokenTracker.CurrentTokenIndex;

                // Longest match wins: "=" "=" "=" gives "===" before "==". A lone "=" is not an
                // operator and yields null.
                if (tokenText == "=" && lenRemaining > 0 && this.tokenTracker.NextTokenText == "=")
                {
                    // A third "=" is checked only when two tokens remain after the current one.
                    if (lenRemaining > 1 && this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex + 2).Text == "=")
                        operatorName = "===";
                    else
                        operatorName = "==";
                }
                else if (tokenText == "!" && lenRemaining > 0 && this.tokenTracker.NextTokenText == "=")
                {
                    if (lenRemaining > 1 && this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex + 2).Text == "=")
                        operatorName = "!==";
                    else
                        operatorName = "!=";
                }
                else if (tokenText == "<" && lenRemaining > 0 && this.tokenTracker.NextTokenText == "=")
                {
                    operatorName = "<=";
                }
                else if (tokenText == ">" && lenRemaining > 0 && this.tokenTracker.NextTokenText == "=")
                {
                    operatorName = ">=";
                }
                else if (tokenText == "&" && lenRemaining > 0 && this.tokenTracker.NextTokenText == "&")
                {
                    operatorName = "&&";
                }
                else if (tokenText == "|" && lenRemaining > 0 && this.tokenTracker.NextTokenText == "|")
                {
                    operatorName = "||";
                }
                else if (tokenText == "*" || tokenText == "/" || tokenText == "-" || tokenText == "+" || tokenText == "?" || tokenText == "!" || tokenText == "<" || tokenText == ">")
                {
                    operatorName = tokenText;
                }
            }

            return operatorName;
        }

        /// <summary>
        /// Assigns an order of precedence to operators (e.g. * is of a higher precedence than +, * in an operation happens first).
        /// </summary>
        /// <param name="sourceIndex">Where in the QueryJS statement the operator starts.</param>
        /// <param name="operatorName">Name of the operator (e.g. "+").</param>
        /// <returns>The assigned precedence of the operator (the higher the number the higher the precedence).</returns>
        private int GetOperatorPrecedence(int sourceIndex, string operatorName)
        {
            // Higher binds tighter, following JavaScript's ordering: "!" 15, "*" and "/" 14, "+"
            // and "-" 13, comparisons 11, equality 10, "&&" 6, "||" 5, "?" 4. The gaps carry no
            // meaning; only the relative order matters.
            switch (operatorName)
            {
                case "!":
                    return 15;
                case "*":
                case "/":
                    return 14;
                case "+":
                case "-":
                    return 13;
                case "<=":
                case ">=":
                case "<":
                case ">":
                    return 11;
                case "==":
                case "!=":
                case "===":
                case "!==":
                    return 10;
                case "&&":
                    return 6;
                case "||":
                    return 5;
                case "?":
                    return 4;
            }

            // NOTE:  Operator precedence https://developer.mozilla.org/en-US/docs/Web/JavaScript/Reference/Operators/Operator_Precedence

            throw new QueryJsException(sourceIndex, "Operator '" + operatorName + "' not supported at " + sourceIndex);
        }

        /// <summary>
        /// Parses the known function calls that were detected immediately after the piece of the query statement that was passed in.
        /// </summary>
        /// <param name="subject">Query statement currently being built up to attach to.</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>The next AST function node chained to the query statement that was passed in.</returns>
        private QueryJsAstNode TryParseFunction(QueryJsAstNode subject, ParseOptions parseOptions)
        {
            string functionName = this.tokenTracker.CurrentTokenText;

            // A name can be in both lists (getGdts is). Such a function may be called with or
            // without a subject, because the checks below reject only names that are in exactly
            // one list.
            bool isContextualFunctionName = this.contextualFunctionNames.Contains(functionName);
            bool isNonContextualFunctionName = this.nonContextualFunctionNames.Contains(functionName);

            if (!isContextualFunctionName && !isNonContextualFunctionName)
                return null;

            // A known name with no token after it is not a call. Returning null lets the caller
            // treat it as a property name instead.
            if (!this.tokenTracker.MoreTokens)
                return null;

            int sourceIndex = this.tokenTracker.CurrentSourceIndex;

            // Move past function name token.
            this.tokenTracker.Advance();

            // The subject test below runs after the "(" is consumed, so a missing "(" is reported
            // first.
            if (this.tokenTracker.CurrentTokenText != "(")
                throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected '(' or '.' at " + this.tokenTracker.CurrentSourceIndex);

            // Move past "(" token.
            this.tokenTracker.Advance();

            // Contextual-only functions need a subject (x.trim()), and non-contextual-only
            // functions must stand alone (getComponents()). A name in both lists passes either
            // way.
            if (isContextualFunctionName && !isNonContextualFunctionName && subject == null)
                throw new QueryJsException(sourceIndex, "The function '" + functionName + "' requires a context - it cannot be used by itself.");
            else if (isNonContextualFunctionName && !isContextualFunctionName && subject != null)
                throw new QueryJsException(sourceIndex, "The function '" + functionName + "' does not operate on other objects - it is meant to be called with no context.");

            QueryJsAstNode result;

            switch (functionName)
            {
                case "map":
                    result = this.ParseMapFunction(sourceIndex, subject, parseOptions);
                    break;
                case "getGdts":
                    // getGdts keeps its subject, which may be null when called globally. The other
                    // collection getters ignore the subject and always pass null.
                    result = new QueryJsGetDynamicObjectsFunction(sourceIndex, StandardDynamicObjectTypes.GdtType.Id, subject);
                    break;
                case "getComponents":
                    result = new QueryJsGetDynamicObjectsFunction(sourceIndex, StandardDynamicObjectTypes.ComponentType.Id, null);
                    break;
                case "getViews":
                    result = new QueryJsGetDynamicObjectsFunction(sourceIndex, StandardDynamicObjectTypes.ViewType.Id, null);
                    break;
                case "getComponentInstances":
                    result = new QueryJsGetDynamicObjectsFunction(sourceIndex, StandardDynamicObjectTypes.InstanceType.Id, null);
                    break;
                case "getComponentOccurrences":
                    result = new QueryJsGetDynamicObjectsFunction(sourceIndex, StandardDynamicObjectTypes.ComponentOccurrenceType.Id, null);
                    break;
                case "getEntities":
                    // getEntities maps to OccurrenceType, while getComponentOccurrences maps to
                    // ComponentOccurrenceType.
                    result = new QueryJsGetDynamicObjectsFunction(sourceIndex, StandardDynamicObjectTypes.OccurrenceType.Id, null);
                    break;
                case "getInspectionCharacteristics":
                    result = new QueryJsGetDynamicObjectsFunction(sourceIndex, StandardDynamicObjectTypes.InspectionCharacteristicType.Id, null);
                    break;
                case "getProcessSteps":
                    result = new QueryJsGetDynamicObjectsFunction(sourceIndex, StandardDynamicObjectTypes.ProcessStepType.Id, null);
                    break;
                case "getSupplementalGeometries":
                    result = new QueryJsGetDynamicObjectsFunction(sourceIndex, StandardDynamicObjectTypes.SupplementalGeometryType.Id, null);
                    break;
                case "getDocuments":
                    result = new QueryJsGetDynamicObjectsFunction(sourceIndex, StandardDynamicObjectTypes.DocumentType.Id, null);
                    break;
                case "getDocumentPages":
                    result = new QueryJsGetDynamicObjectsFunction(sourceIndex, StandardDynamicObjectTypes.DocumentPageType.Id, null);
                    break;
                case "getGdt":
                case "getComponent":
                case "getComponentInstance":
                case "getSupplementalGeometry":
                case "getView":
                    result = this.ParseGetFunction(functionName, sourceIndex, subject);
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
                    result = this.ParseGetAttributeNamesFunction(functionName, sourceIndex);
                    break;
                case "getRows":
                    result = this.ParseGetRowsFunction(sourceIndex, subject);
                    break;
                case "treeToTable":
                    result = this.ParseTreeToTableFunction(sourceIndex, subject, parseOptions);
                    break;
                case "filter":
                    result = this.ParseFilterFunction(sourceIndex, subject, parseOptions);
                    break;
                case "reduce":
                    result = this.ParseReduceFunction(sourceIndex, subject, parseOptions);
                    break;
                case "reverse":
                    result = this.ParseReverseFunction(sourceIndex, subject);
                    break;
                case "sort":
                    result = this.ParseSortFunction(sourceIndex, subject, parseOptions);
                    break;
                case "findIndex":
                    result = this.ParseFindIndexFunction(sourceIndex, subject, parseOptions);
                    break;
                case "getImage":
                    result = this.ParseGetImageFunction(sourceIndex, subject, parseOptions);
                    break;
                case "getAnnotationImage":
                    result = this.ParseGetAnnotationImageFunction(sourceIndex, subject, parseOptions);
                    break;
                case "grayScale":
                    result = this.ParseGrayScaleFunction(sourceIndex, subject, parseOptions);
                    break;
                case "resize":
                    result = this.ParseResizeFunction(sourceIndex, subject, parseOptions);
                    break;
                case "exec":
                    result = this.ParseExecFunction(sourceIndex, subject, parseOptions);
                    break;
                case "substring":
                    result = this.ParseSubstringFunction(sourceIndex, subject, parseOptions);
                    break;
                case "concat":
                    result = this.ParseConcatFunction(sourceIndex, subject, parseOptions);
                    break;
                case "link":
                    result = this.ParseHyperlinkFunction(sourceIndex, parseOptions);
                    break;
                case "replace":
                    result = this.ParseReplaceFunction(sourceIndex, subject, parseOptions);
                    break;
                case "includes":
                    result = this.ParseIncludesFunction(sourceIndex, subject, parseOptions);
                    break;
                case "toUpperCase":
                    result = this.ParseToUpperCaseFunction(sourceIndex, subject, parseOptions);
                    break;
                case "toLowerCase":
                    result = this.ParseToLowerCaseFunction(sourceIndex, subject, parseOptions);
                    break;
                case "trim":
                    result = this.ParseTrimFunction(sourceIndex, subject, parseOptions);
                    break;
                case "contains":
                    result = this.ParseContainsFunction(sourceIndex, subject, parseOptions);
                    break;
                case "split":
                    result = this.ParseSplitFunction(sourceIndex, subject, parseOptions);
                    break;
                case "join":
                    result = this.ParseJoinFunction(sourceIndex, subject, parseOptions);
                    break;
                case "startsWith":
                    result = this.ParseStartsWithFunction(sourceIndex, subject, parseOptions);
                    break;
                case "endsWith":
                    result = this.ParseEndsWithFunction(sourceIndex, subject, parseOptions);
                    break;
                case "toString":
                    result = this.ParseToStringFunction(sourceIndex, subject, parseOptions);
                    break;
                case "toFixed":
                    result = this.ParseToFixedFunction(sourceIndex, subject, parseOptions);
                    break;
                case "throw":
                    result = this.ParseThrowFunction(sourceIndex, parseOptions);
                    break;
                default:
                    throw new QueryJsException(sourceIndex, string.Format("Function '{0}' is not supported at {1}.", functionName, sourceIndex));
            }

            // Every function parser leaves the tracker on the closing ")". It is checked and
            // consumed here once instead of in each parser.
            if (this.tokenTracker.CurrentTokenText != ")")
                throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ')' at " + this.tokenTracker.CurrentSourceIndex);

            // Move past ")" token.
            this.tokenTracker.Advance();

            return result;
        }

        /// <summary>
        /// Parses a "findIndex" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. ary in ary.map(...)).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseFindIndexFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            List<string> parameters;
            // findIndex takes 1 to 3 parameters: value, with index and array optional.
            QueryJsAstNode selectionFunction = this.ParseArrowFunctionArgument(out parameters, parseOptions);

            // Validate parameterCount.
            if (parameters.Count < 1 || parameters.Count > 3)
                throw new QueryJsException(sourceIndex, "Between 1 and 3 parameters must be specified in the function provided to findIndex.");

            return new QueryJsFindIndexFunction(sourceIndex, subject, selectionFunction, parameters.ToArray());
        }

        /// <summary>
        /// Parses a "concat" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. source in source.concat(data)).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsFunction ParseConcatFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            // concat accepts exactly one argument.
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(1, 1, parseOptions);
            return new QueryJsConcatFunction(sourceIndex, subject, arguments);
        }

        /// <summary>
        /// Parses a "replace" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. text in text.replace(regEx, "string")).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsFunction ParseReplaceFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            QueryJsAstNode pattern = this.ParseStatement(new ParseOptions(true, null, -1, parseOptions.AllowedVariableNames), false);

            if (this.tokenTracker.CurrentTokenText != ",")
                throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ','");

            // Advance past ","
            this.tokenTracker.Advance();

            // Check for the potential '=' '>' that constitutes the beginning of a function instead.
            List<string> parameters;
            QueryJsAstNode replacement;
            // A replacement written as name, "=", ">" is treated as an arrow function; anything
            // else is parsed as a plain value with an empty parameter list. The look-ahead
            // requires a token beyond the ">" so the body exists.
            if ((this.tokenTracker.CurrentTokenIndex + 3) < this.tokenTracker.TokenCount && this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex + 1).Text == "=" && this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex + 2).Text == ">")
                replacement = this.ParseArrowFunctionArgument(out parameters, parseOptions);
            else
            {
                parameters = new List<string>(0);
                replacement = this.ParseStatement(new ParseOptions(true, null, -1, parseOptions.AllowedVariableNames), false);
            }

            return new QueryJsReplaceFunction(sourceIndex, subject, pattern, replacement, parameters.ToArray());
        }

        /// <summary>
        /// Parses an "includes" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. test in test.includes("abc")).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsFunction ParseIncludesFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            // includes takes a search value and an optional position.
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(1, 2, parseOptions);
            // A missing second argument becomes an undefined literal, so the node always gets two
            // operands.
            QueryJsAstNode position = arguments.Count > 1 ? arguments[1] : new QueryJsLiteralUndefined(sourceIndex);
            return new QueryJsIncludesFunction(sourceIndex, subject, arguments[0], position);
        }

        /// <summary>
        /// Parses a "toUpperCase" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. someString in someString.toUpperCase()).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsFunction ParseToUpperCaseFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            // ParseFunctionArguments with (0, 0) reads nothing; it is called so that
            // argument-handling rules stay uniform across functions.
            this.ParseFunctionArguments(0, 0, parseOptions);
            return new QueryJsToUpperCaseFunction(sourceIndex, subject);
        }

        /// <summary>
        /// Parses a "toLowerCase" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. someString in someString.toLowerCase()).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsFunction ParseToLowerCaseFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            this.ParseFunctionArguments(0, 0, parseOptions);
            return new QueryJsToLowerCaseFunction(sourceIndex, subject);
        }

        /// <summary>
        /// Parses a "trim" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. someString in someString.trim()).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsFunction ParseTrimFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            this.ParseFunctionArguments(0, 0, parseOptions);
            return new QueryJsTrimFunction(sourceIndex, subject);
        }

        /// <summary>
        /// Parses a "contains" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. someString in someString.contains(&quot;Bob&quot;)).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsFunction ParseContainsFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(1, 2, parseOptions);
            return new QueryJsContainsFunction(sourceIndex, subject, arguments);
        }

        /// <summary>
        /// Parses a "split" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. someString in someString.split(&quot;Bob&quot;)).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsFunction ParseSplitFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(1, 2, parseOptions);
            return new QueryJsSplitFunction(sourceIndex, subject, arguments);
        }

        /// <summary>
        /// Parses a "join" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. someString in someString.join()).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsFunction ParseJoinFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(1, 2, parseOptions);
            return new QueryJsJoinFunction(sourceIndex, subject, arguments);
        }

        /// <summary>
        /// Parses a "startsWith" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. someString in someString.startsWith(&quot;Bob&quot;)).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsFunction ParseStartsWithFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(1, 2, parseOptions);
            return new QueryJsStartsWithFunction(sourceIndex, subject, arguments);
        }

        /// <summary>
        /// Parses a "endsWith" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. someString in someString.endsWith(&quot;Bob&quot;)).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsFunction ParseEndsWithFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(1, 2, parseOptions);
            return new QueryJsEndsWithFunction(sourceIndex, subject, arguments);
        }

        /// <summary>
        /// Parses a "toString" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. value in value.toString()).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseToStringFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            this.ParseFunctionArguments(0, 0, parseOptions);
            return new QueryJsToStringFunction(sourceIndex, subject);
        }

        /// <summary>
        /// Parses a "toFixed" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. value in value.toFixed()).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseToFixedFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(0, 1, parseOptions);
            // A missing digit count becomes an undefined literal.
            return new QueryJsToFixedFunction(sourceIndex, subject, arguments.Count == 1 ? arguments[0] : new QueryJsLiteralUndefined(sourceIndex));
        }

        /// <summary>
        /// Parses a "getImage" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node for the document on which the function statement is being called (e.g. document in document.getImage()).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseGetImageFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            // getImage needs 5 to 7 arguments. The sixth and seventh become null when absent, so
            // the node always receives seven slots.
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(5, 7, parseOptions);

            return new QueryJsGetImageFunction(sourceIndex, subject, arguments[0], arguments[1], arguments[2], arguments[3], arguments[4],
                 arguments.Count >= 6 ? arguments[5] : null, arguments.Count == 7 ? arguments[6] : null);
        }

        /// <summary>
        /// Parses a "getAnnotationImage" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. page in page.getAnnotationImage()).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseGetAnnotationImageFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            this.ParseFunctionArguments(0, 0, parseOptions);
            return new QueryJsGetAnnotationImageFunction(sourceIndex, subject);
        }

        /// <summary>
        /// Parses a "treeToTable" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node for the string on which the function statement is being called (e.g. grid in grid.treeToTable()).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseTreeToTableFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            this.ParseFunctionArguments(0, 0, parseOptions);
            return new QueryJsTreeToTableFunction(sourceIndex, subject);
        }

        /// <summary>
        /// Parses a "grayScale" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node for the image on which the function statement is being called (e.g. image in image.grayScale()).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseGrayScaleFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            this.ParseFunctionArguments(0, 0, parseOptions);
            return new QueryJsGrayScaleFunction(sourceIndex, subject);
        }

        /// <summary>
        /// Parses a "resize" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node for the image on which the function statement is being called (e.g. image in image.resize()).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseResizeFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            // resize takes exactly two arguments, passed in order.
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(2, 2, parseOptions);
            return new QueryJsResizeFunction(sourceIndex, subject, arguments[0], arguments[1]);
        }

        /// <summary>
        /// Parses an "exec" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. regEx in regEx.exec("abc")).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseExecFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(1, 1, parseOptions);
            return new QueryJsExecFunction(sourceIndex, subject, arguments[0]);
        }

        /// <summary>
        /// Parses a "filter" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. ary in ary.filter(...)).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseFilterFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            List<string> parameters;
            // The predicate must take 1 to 3 parameters: value, with index and array optional.
            QueryJsAstNode selectionFunction = this.ParseArrowFunctionArgument(out parameters, parseOptions);

            // Validate parameterCount.
            if (parameters.Count < 1 || parameters.Count > 3)
                throw new QueryJsException(sourceIndex, "Between 1 and 3 parameters must be specified in the function provided to filter.");

            return new QueryJsFilterFunction(sourceIndex, subject, selectionFunction, parameters.ToArray());
        }

        /// <summary>
        /// Parses a "map" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. ary in ary.map(...)).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseMapFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            List<string> parameters;
            QueryJsAstNode projection = this.ParseArrowFunctionArgument(out parameters, parseOptions);

            // Validate parameterCount.
            if (parameters.Count < 1 || parameters.Count > 3)
                throw new QueryJsException(sourceIndex, "Between 1 and 3 parameters must be specified in the function provided to map. Example:  [0, 1].map(x=>x+1)   The required parameter is named 'x' in that example. Example 2:  [0, 1].map((value, index, array) => value * index)");

            return new QueryJsMapFunction(sourceIndex, subject, projection, parameters.ToArray());
        }

        /// <summary>
        /// Parses a "sort" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. ary in ary.sort(...)).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseSortFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            QueryJsAstNode comparisonFunction;
            string[] parameters;

            // A call written as sort() with nothing between the parentheses gets a built-in
            // comparator over parameters x and y. It compares the toString forms and returns -1, 1
            // or 0, so items are ordered as text, not as numbers.
            if (this.tokenTracker.CurrentTokenText == ")")
            {
                int startIndex = this.tokenTracker.CurrentSourceIndex;
                parameters = new string[2] { "x", "y" };
                QueryJsLiteralNumber lessThanNumber = new QueryJsLiteralNumber(startIndex, -1.0);
                QueryJsLiteralNumber equalsNumber = new QueryJsLiteralNumber(startIndex, 0.0);
                QueryJsLiteralNumber greaterThanNumber = new QueryJsLiteralNumber(startIndex, 1.0);
                QueryJsToStringFunction toStringX = new QueryJsToStringFunction(startIndex, new QueryJsVariable(startIndex, parameters[0]));
                QueryJsToStringFunction toStringY = new QueryJsToStringFunction(startIndex, new QueryJsVariable(startIndex, parameters[1]));
                QueryJsLessThanOperator lessThanEqual = new QueryJsLessThanOperator(startIndex, toStringX, toStringY);
                QueryJsGreaterThanOperator greaterThanEqual = new QueryJsGreaterThanOperator(startIndex, toStringX, toStringY);
                // The built comparator is (x.toString() < y.toString()) ? -1 : ((x.toString() >
                // y.toString()) ? 1 : 0). For 10 and 9 it returns -1, because "10" sorts before
                // "9".
                comparisonFunction = new QueryJsConditionalOperator(startIndex, lessThanEqual, lessThanNumber
                                   , new QueryJsConditionalOperator(startIndex, greaterThanEqual, greaterThanNumber, equalsNumber));
            }
            else
            {
                List<string> parameterList;
                comparisonFunction = this.ParseArrowFunctionArgument(out parameterList, parseOptions);
                parameters = parameterList.ToArray();

                // Validate parameterCount.
                if (parameters.Length != 2)
                    throw new QueryJsException(sourceIndex, "2 parameters must be specified in the compare function that is provided to sort.");
            }

            return new QueryJsSortFunction(sourceIndex, subject, comparisonFunction, parameters);
        }

        /// <summary>
        /// Parses a "reduce" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node on which the function statement is being called (e.g. ary in ary.reduce(...)).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseReduceFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            List<string> parameters;
            QueryJsAstNode reductionFunction = this.ParseArrowFunctionArgument(out parameters, parseOptions);

            // Validate parameterCount.
            if (parameters.Count < 2 || parameters.Count > 4)
                throw new QueryJsException(sourceIndex, "Between 2 and 4 parameters must be specified in the function provided to reduce.");

            QueryJsAstNode initialValue;

            // The initial value is only read when a comma follows the arrow function. Without one
            // it is undefined.
            if (this.tokenTracker.CurrentTokenText == ",")
            {
                // Move past "," token.
                this.tokenTracker.Advance();

                initialValue = this.ParseStatement(new ParseOptions(true, null, -1, parseOptions.AllowedVariableNames), false);
            }
            else
                initialValue = new QueryJsLiteralUndefined(sourceIndex);

            return new QueryJsReduceFunction(sourceIndex, subject, reductionFunction, parameters.ToArray(), initialValue);
        }

        /// <summary>
        /// Parses a "reverse" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node for the item on which the function statement is being called (e.g. component in component.getComponent("Bolt").reverse()).</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseReverseFunction(int sourceIndex, QueryJsAstNode subject)
        {
            // reverse takes no arguments and reads none; TryParseFunction then requires ")"
            // straight away.
            return new QueryJsReverseFunction(sourceIndex, subject);
        }

        /// <summary>
        /// Parses a "getRows" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node for the table on which the function statement is being called (e.g. table in table.getRows()).</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseGetRowsFunction(int sourceIndex, QueryJsAstNode subject)
        {
            // getRows reads no arguments, so any argument makes TryParseFunction report a missing
            // ")".
            return new QueryJsGetRowsFunction(sourceIndex, subject);
        }

        /// <summary>
        /// Parses an arrow function that is being passed as the argument in a function call (e.g. the "x => x + 1" of something like ".document[\"Pages\"].map(x => x + 1)").
        /// </summary>
        /// <param name="parameters">Outputs the names of the parameters that were found in the arrow function.</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        private QueryJsAstNode ParseArrowFunctionArgument(out List<string> parameters, ParseOptions parseOptions)
        {
            // parameters is always assigned, even when parsing throws later, because it is an out
            // argument.
            parameters = new List<string>();

            // Determine whether there are surrounding parentheses around the parameters (e.g. "s" or "(s, i, ary)")
            bool hasParentheses = this.tokenTracker.CurrentTokenText == "(";
            // Advance past a "(", if there is one.
            if (hasParentheses)
                this.tokenTracker.Advance();

            // Read parameter names until "=" or ")" terminates them.
            while (this.tokenTracker.CurrentTokenText != "=" && this.tokenTracker.CurrentTokenText != ")")
            {
                string parameterName = this.tokenTracker.CurrentTokenText;

                // Validate parameter name, so that it's not a special variable name that that we already depend upon, such as item
                // and object type names.
                this.ValidateParameterName(parameterName, this.tokenTracker.CurrentSourceIndex);

                // Move past name token.
                this.tokenTracker.Advance();
                parameters.Add(parameterName);

                if (!hasParentheses)
                {
                    // Without parentheses only a single parameter is allowed.
                    if (this.tokenTracker.CurrentTokenText == ",")
                        throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Unexpected ','. To specify more than one parameter, use parenthesis. Example: (param1, param2)");
                }
                else
                {
                    // Move past "," token.
                    if (this.tokenTracker.CurrentTokenText == ",")
                        this.tokenTracker.Advance();
                    else
                        break;
                }
            }

            if (hasParentheses)
            {
                if (this.tokenTracker.CurrentTokenText != ")")
                    throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ')'");

                // Move past ")" token.
                this.tokenTracker.Advance();
            }

            // Advance past "="
            this.tokenTracker.Advance();

            if (this.tokenTracker.CurrentTokenText != ">")
                throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected '>'");

            // Advance past ">"
            this.tokenTracker.Advance();

            // The body sees the outer allowed names plus this function's parameters, so a nested
            // arrow function can refer to the enclosing function's parameters. Operator parsing
            // restarts with no stop token and the lowest precedence.
            return this.ParseStatement(new ParseOptions(true, null, -1, parseOptions.AllowedVariableNames.Concat(parameters).ToList()), false);
        }

        /// <summary>
        /// Validate parameter name, so that it's not a special variable name that that we already depend upon, such as item
        /// and object type names.
        /// </summary>
        /// <param name="parameterName">Name to check.</param>
        /// <param name="sourceIndex">Position in the source string of the parameter.</param>
        private void ValidateParameterName(string parameterName, int sourceIndex)
        {
            if (QueryJsTokens.SpecialVariableNames.Contains(parameterName))
                throw new QueryJsException(sourceIndex, "Function parameter '" + parameterName + "' has the same name as a built-in variable.");
            if (this.nonContextualFunctionNames.Contains(parameterName))
                throw new QueryJsException(sourceIndex, "Function parameter '" + parameterName + "' has the same name as a function.");
            if (this.contextualFunctionNames.Contains(parameterName))
                throw new QueryJsException(sourceIndex, "Function parameter '" + parameterName + "' has the same name as a function.");
            if (this.objectTypeNames.Contains(parameterName))
                throw new QueryJsException(sourceIndex, "Function parameter '" + parameterName + "' has the same name as an object type.");
            if (parameterName == "item")
                throw new QueryJsException(sourceIndex, "Function parameter '" + parameterName + "' cannot be named 'item'.");
        }

        /// <summary>
        /// Parses a "getGdt", "getComponent", "getComponentInstance", "getView", or "getSupplementalGeometry" function statement.
        /// </summary>
        /// <param name="functionName">Function name that was matched.</param>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node for the item on which the function statement is being called (e.g. component in component.getComponent("Bolt")).</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseGetFunction(string functionName, int sourceIndex, QueryJsAstNode subject)
        {
            // Convert function name into DynamicObjectTypeId (e.g. "getGdt" becomes StandardDynamicObjectTypes.GdtType.Id).
            DynamicObjectTypeId objectTypeId = QueryJsHelpers.GetObjectTypeId(functionName[3].ToString(CultureInfo.InvariantCulture).ToLowerInvariant() + functionName.Substring(4));
            // InvalidId here means the derived type name is not registered, and a plain Exception
            // is raised instead of a QueryJsException.
            if (objectTypeId == DynamicObjectTypeId.InvalidId)
                throw new Exception("Unsupported function '" + functionName + "' at " + sourceIndex);

            return new QueryJsFollowObjectReferenceFunction(sourceIndex, subject, objectTypeId);
        }

        /// <summary>
        /// Parses a "getGdtAttributeNames", "getComponentAttributeNames", "getComponentInstanceAttributeNames", "getComponentOccurrenceAttributeNames", "getViewAttributeNames", "getSupplementalGeometryAttributeNames", "getInspectionCharacteristicAttributeNames", or "getProcessStepAttributeNames" function statement.
        /// </summary>
        /// <param name="functionName">Function name that was matched.</param>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseGetAttributeNamesFunction(string functionName, int sourceIndex)
        {
            // Convert function name into DynamicObjectTypeId (e.g. "getGdtAttributeNames" becomes StandardDynamicObjectTypes.GdtType.Id).
            DynamicObjectTypeId objectTypeId = QueryJsHelpers.GetObjectTypeId(functionName[3].ToString(CultureInfo.InvariantCulture).ToLowerInvariant() + functionName.Substring(4, functionName.Length - 18));
            // InvalidId means the derived type name is not registered; a plain Exception is raised
            // instead of a QueryJsException.
            if (objectTypeId == DynamicObjectTypeId.InvalidId)
                throw new Exception("Unsupported function '" + functionName + "' at " + sourceIndex);

            return new QueryJsGetAttributeNamesFunction(sourceIndex, objectTypeId);
        }

        /// <summary>
        /// Parses a "throw" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseThrowFunction(int sourceIndex, ParseOptions parseOptions)
        {
            // throw takes exactly one argument and has no subject.
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(1, 1, parseOptions);
            return new QueryJsThrowFunction(sourceIndex, arguments[0]);
        }

        /// <summary>
        /// Parses a function call within a Query Js statement.
        /// </summary>
        /// <param name="minimumNumberOfArguments">The minimum number of arguments allowed to the function.</param>
        /// <param name="maximumNumberOfArguments">The maximum number of arguments allowed to the function.</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>The ASTs for parsed function arguments.</returns>
        private List<QueryJsAstNode> ParseFunctionArguments(int minimumNumberOfArguments, int maximumNumberOfArguments, ParseOptions parseOptions)
        {
            QueryJsToken commaToken = null;

            List<QueryJsAstNode> arguments = new List<QueryJsAstNode>(minimumNumberOfArguments);
            for (int i = 0; i < maximumNumberOfArguments; i++)
            {
                // Commas are mandatory only while more required arguments remain. For minimum 2,
                // the argument at i = 0 must be followed by ",", while the one at i = 1 may close
                // the list.
                bool hasMoreRequiredArguments = i + 1 < minimumNumberOfArguments;

                // Once the required count is met, a ")" ends the list early. With minimum 0, f()
                // reads no arguments at all.
                if (!hasMoreRequiredArguments && this.tokenTracker.CurrentTokenText == ")")
                    break; // No more arguments.

                QueryJsAstNode factor = this.ParseStatement(new ParseOptions(true, null, -1, parseOptions.AllowedVariableNames), false);
                // Parsing another argument clears any stored comma. A comma is left behind only
                // when the loop stops straight after one.
                commaToken = null;
                arguments.Add(factor);

                if (hasMoreRequiredArguments)
                {
                    // We expect commas to delimit all parameters except the last one.
                    if (this.tokenTracker.CurrentTokenText != ",")
                        throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ',' at " + this.tokenTracker.CurrentSourceIndex);
                }
                else if (this.tokenTracker.CurrentTokenText != ",")
                    break;

                // Store comma token in case we have a trailing comma and no more tokens.
                commaToken = this.tokenTracker.CurrentToken;

                // Advance past ","
                this.tokenTracker.Advance();
            }

            // Check for trailing comma.
            if (commaToken != null && commaToken.Text == ",")
                throw new QueryJsException(commaToken.SourceIndex, "Trailing comma after function arguments not allowed at " + commaToken.SourceIndex);

            // The position reported for count errors is the token just before the current one,
            // i.e. the last token consumed.
            int functionSourceIndex = this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex - 1).SourceIndex;

            if (arguments.Count < minimumNumberOfArguments)
                throw new QueryJsException(functionSourceIndex, "Expected at least " + minimumNumberOfArguments + " arguments at " + functionSourceIndex);
            if (arguments.Count > maximumNumberOfArguments)
                throw new QueryJsException(functionSourceIndex, "Expected at most " + maximumNumberOfArguments + " arguments at " + functionSourceIndex);

            return arguments;
        }

        /// <summary>
        /// Parses a "substring" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="subject">The AST node for the string on which the function statement is being called (e.g. theName in theName.substring(0, 4)).</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsFunction ParseSubstringFunction(int sourceIndex, QueryJsAstNode subject, ParseOptions parseOptions)
        {
            // substring takes one or two arguments.
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(1, 2, parseOptions);
            return new QueryJsSubstringFunction(sourceIndex, subject, arguments);
        }

        /// <summary>
        /// Parses a "link" function statement.
        /// </summary>
        /// <param name="sourceIndex">The index of the first character in the statement.</param>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the function.</returns>
        private QueryJsAstNode ParseHyperlinkFunction(int sourceIndex, ParseOptions parseOptions)
        {
            // link takes one or two arguments.
            List<QueryJsAstNode> arguments = this.ParseFunctionArguments(1, 2, parseOptions);

            // Protect against trying to pass a literal empty string which causes the editor to lock up while
            // rendering the query statement error message ("link(, "a")" for instance).  Protection against
            // the empty string being the result of a variable or query js server-side function is not
            // protected against.
            if (arguments[0] is QueryJsLiteralString && ((QueryJsLiteralString)arguments[0]).Text.Equals(""))
                throw new QueryJsException(arguments[0].SourceIndex, "Cannot pass empty string for argument 1 in link at " + sourceIndex);

            if (arguments.Count == 2)
            {
                // Protect against trying to pass a literal empty string which causes the editor to lock up while
                // rendering the query statement error message ("link("a", )" for instance).  Protection against
                // the empty string being the result of a variable or query js server-side function is not
                // protected against.
                if (arguments[1] is QueryJsLiteralString && ((QueryJsLiteralString)arguments[1]).Text.Equals(""))
                    throw new QueryJsException(arguments[1].SourceIndex, "Cannot pass empty string for argument 2 in link at " + sourceIndex);

                return new QueryJsHyperlinkFunction(sourceIndex, arguments[0], arguments[1]);
            }

            // With a single argument it serves as both link parts.
            return new QueryJsHyperlinkFunction(sourceIndex, arguments[0], arguments[0]);
        }

        /// <summary>
        /// Parses the next grouping starting with "(" found in the stream of tokens.  Grouping statements interpret the query statement within the parenthesis
        /// and control operator precedence (similar to how one can put parenthesis around part of a math problem/equation).
        /// </summary>
        /// <param name="parseOptions">Options for how to parse the statement.</param>
        /// <returns>An AST node representing the parsed statement.</returns>
        private QueryJsAstNode ParseGroup(ParseOptions parseOptions)
        {
            int sourceIndex = this.tokenTracker.CurrentSourceIndex;
            // The "(" is consumed here before the inner statement is parsed.
            if (this.tokenTracker.GetNextTokenAndAdvance() != "(")
                throw new QueryJsException(sourceIndex, "No grouping '(' found at " + sourceIndex);

            // Inside the group ")" is the stop token and the precedence floor resets to -1. "(a +
            // b) * c" therefore keeps the whole sum inside the group, and the outer floor does not
            // leak in.
            QueryJsGroup group = new QueryJsGroup(sourceIndex, this.ParseStatement(new ParseOptions(true, ")", -1, parseOptions.AllowedVariableNames), false));

            // When the inner statement consumed all tokens, the last token of the statement is
            // required to be ")".
            if (!this.tokenTracker.PastEndOfTokens)
            {
                if (this.tokenTracker.CurrentTokenText != ")")
                    throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected end of grouping ')' at " + this.tokenTracker.CurrentSourceIndex);

                // The closing ")" is consumed here, not by the inner statement, because ")" was
                // its stop token.
                this.tokenTracker.Advance();
            }
            else if (this.tokenTracker.GetToken(this.tokenTracker.TokenCount - 1).Text != ")")
                throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected end of grouping ')' at " + this.tokenTracker.CurrentSourceIndex);

            // After the group, accessors and operators continue with descending turned on, so "(a
            // || b).trim()" and "(a) + b" both parse, while the caller's stop token and precedence
            // floor still apply.
            return this.ParseChainedFunction(group, new ParseOptions(true, parseOptions.StopChainingOperatorsAtToken, parseOptions.MinOperatorPrecedence, parseOptions.AllowedVariableNames));
        }

        /// <summary>
        /// Parses the next language literal found in the stream of tokens.  (A language literal is a number, a string, an array,
        /// boolean values, undefined, or null.)
        /// </summary>
        /// <returns>An AST node representing the parsed literal.</returns>
        private QueryJsLiteral ParseLiteral()
        {
            // Literals are tried first in ParseStatement. So a leading "[" is always an array
            // literal, and "true", "null" and similar words can never be variables.
            string tokenText = this.tokenTracker.CurrentTokenText;
            int sourceIndex = this.tokenTracker.CurrentSourceIndex;

            //  NULL
            if (tokenText == "null")
            {
                // Move past "null".
                this.tokenTracker.Advance();

                // null, undefined, true and false are reserved words and are recognised before
                // numbers and strings.
                return new QueryJsLiteralNull(sourceIndex);
            }

            // UNDEFINED
            if (tokenText == "undefined")
            {
                // Move past "undefined".
                this.tokenTracker.Advance();

                return new QueryJsLiteralUndefined(sourceIndex);
            }

            // BOOLEAN (true)
            if (tokenText == "true")
            {
                // Move past "true".
                this.tokenTracker.Advance();

                return new QueryJsLiteralBoolean(sourceIndex, true);
            }

            // BOOLEAN (false)
            if (tokenText == "false")
            {
                // Move past "false".
                this.tokenTracker.Advance();

                return new QueryJsLiteralBoolean(sourceIndex, false);
            }

            // NUMBER
            double literalNumber;
            // Invariant culture with NumberStyles.Float means "." is always the decimal separator
            // and a leading sign or an exponent such as "1e3" is accepted regardless of the
            // machine's locale. The tokenizer splits "9.0275" into "9", ".", "0275", so the first
            // token parses alone as 9 and the fraction is stitched back on below.
            if (double.TryParse(tokenText, NumberStyles.Float, CultureInfo.InvariantCulture, out literalNumber))
            {
                // Allow underlying double to be complicated if it's complicated (e.g. "9.0275" may become 9, ".0275", and 5)
                if (this.tokenTracker.CurrentTokenIndex + 2 < this.tokenTracker.TokenCount && this.tokenTracker.NextTokenText == "." && this.ContainsOnlyNumberDigits(this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex + 2)))
                {
                    double tempParseResult;
                    if (double.TryParse(tokenText + "." + this.tokenTracker.GetToken(this.tokenTracker.CurrentTokenIndex + 2).Text, NumberStyles.Float, CultureInfo.InvariantCulture, out tempParseResult))
                    {
                        literalNumber = tempParseResult;
                        // The number consumed three tokens (integer part, ".", fraction), so the
                        // index moves by 3 instead of one Advance.
                        this.tokenTracker.CurrentTokenIndex += 3;
                    }
                }
                else
                    // Move past number token.
                    this.tokenTracker.Advance();

                // The literal's position is that of its first token, even when three tokens were
                // joined.
                return new QueryJsLiteralNumber(sourceIndex, literalNumber);
            }

            // STRING (starting with '"')
            if (tokenText == "\"")
                return this.ParseLiteralString("\"", sourceIndex);

            // STRING (starting with "'")
            if (tokenText == "'")
                return this.ParseLiteralString("'", sourceIndex);

            // ARRAY
            if (tokenText == "[")
                return this.ParseLiteralArray(sourceIndex);

            return null;
        }

        /// <summary>
        /// Parse the next string literal found in the stream of tokens (e.g. "abc", 5766, -5666.66, etc.).  The stream of
        /// tokens must be closed out with a quotation character.
        /// </summary>
        /// <param name="enclosingQuoteChar">Which quote symbol should be used to indicate string literal boundaries.</param>
        /// <param name="sourceIndex">Where in the QueryJS statement the string literal starts.</param>
        /// <returns>An AST node representing the parsed string literal.</returns>
        private QueryJsLiteralString ParseLiteralString(string enclosingQuoteChar, int sourceIndex)
        {
            // Move past starting quote.
            this.tokenTracker.Advance();

            string stringLiteral = this.GatherStringLiteral(enclosingQuoteChar);
            // The node is built before the closing quote is verified; an exception below discards
            // it.
            QueryJsLiteralString result = new QueryJsLiteralString(sourceIndex, stringLiteral);

            // Move past ending quote.
            if (this.tokenTracker.CurrentTokenText != enclosingQuoteChar)
                throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "String literal only partially enclosed in quotes at character " + this.tokenTracker.CurrentSourceIndex);
            this.tokenTracker.Advance();

            return result;
        }

        /// <summary>
        /// Build a single string out of a number of string tokens.  Stops assembling the string when it hits a quotation delimiter.
        /// </summary>
        /// <param name="enclosingQuoteChar">Which quote symbol indicates string literal boundaries.</param>
        /// <returns>The string built out of a number of tokens.</returns>
        private string GatherStringLiteral(string enclosingQuoteChar)
        {
            // NOTE:  Do not perform unescaping here because the result of this function may be replaced with object.GetValue from QueryJsConstantFolder!
            string literal = "";
            // Tokens are concatenated raw until the matching quote. For a backslash token, the
            // backslash is dropped and the next token is appended whatever it is, so \" does not
            // end the literal. An unclosed string ends through GetToken's end-of-statement
            // exception.
            while (this.tokenTracker.CurrentTokenText != enclosingQuoteChar)
            {
                if (this.tokenTracker.CurrentTokenText == @"\")
                    this.tokenTracker.Advance();

                literal += this.tokenTracker.GetNextTokenAndAdvance();
            }
            return literal;
        }

        /// <summary>
        /// Parse the next array literal found in the stream of tokens.  The stream of tokens must be closed out with "]".
        /// </summary>
        /// <param name="arraySourceIndex">Where in the QueryJs statement the array literal starts.</param>
        /// <returns>An AST node representing the parsed array literal.</returns>
        private QueryJsLiteralArray ParseLiteralArray(int arraySourceIndex)
        {
            List<QueryJsLiteral> literals = new List<QueryJsLiteral>();

            // Advance past the "[" token.
            this.tokenTracker.Advance();

            // The loop needs a token after the current one. Running out of tokens leaves the
            // closing check below to report the unclosed array.
            while (this.tokenTracker.MoreTokens && this.tokenTracker.CurrentTokenText != "]")
            {
                int sourceIndex = this.tokenTracker.CurrentSourceIndex;
                // Elements must be literals (numbers, strings, booleans, null, undefined, nested
                // arrays); expressions and variables are rejected.
                QueryJsLiteral literal = this.ParseLiteral();

                if (literal == null)
                    throw new QueryJsException(sourceIndex, "Only literals are allowed inside of literal arrays.");

                literals.Add(literal);

                // A "," directly before "]" is accepted, so [1, 2,] parses.
                if (this.tokenTracker.CurrentTokenText == ",")
                    this.tokenTracker.Advance();
                else
                {
                    // After each element, either "," or "]" must follow.
                    if (this.tokenTracker.CurrentTokenText != "]")
                        throw new QueryJsException(this.tokenTracker.CurrentSourceIndex, "Expected ',' to separate array items.");
                }
            }

            // Verify ']' was found.
            if (this.tokenTracker.CurrentTokenText != "]")
                throw new QueryJsException(arraySourceIndex, "Literal array is not closed with ']'.");

            // Move past "]" token.
            this.tokenTracker.Advance();

            return new QueryJsLiteralArray(arraySourceIndex, literals.ToArray());
        }

        /// <summary>
        /// Determines if the provided QueryJsToken contains text with only digits.
        /// </summary>
        /// <param name="queryJsToken">QueryJsToken who's Text data member can be checked for only digits.</param>
        /// <returns>True if Text contains all digits, otherwise false.</returns>
        private bool ContainsOnlyNumberDigits(QueryJsToken queryJsToken)
        {
            int number;
            // int.TryParse here uses the current culture and its default integer style, so a
            // leading sign or surrounding white space still counts as "digits". A digit run too
            // long for an int returns false.
            return int.TryParse(queryJsToken.Text, out number);
        }



        /// <summary>
        /// Helper function that formats a Query JS statement to be displayed to a user.
        /// </summary>
        /// <param name="originalStatementText">Entire text of the original Query JS statement (enclosed with &quot;&#123;&#123;&#123;&quot; and &quot;&#125;&#125;&#125;&quot;).</param>
        /// <param name="errorSourceIndex">Position in the query js statement where an error was encountered.</param>
        /// <returns>A formatted version of the Query JS statement with a pointer to the point at which an error was encountered.</returns>
        public static string FormatErrorAtSourceIndex(string originalStatementText, int errorSourceIndex)
        {
            // Source indexes exclude the stripped "{{{" markup, so 3 is added to place the marker
            // in the full statement. An error at index 0 of "{{{x}}}" is marked just before "x".
            return originalStatementText.Insert(errorSourceIndex + "{{{".Length, "     HERE -->     ");
        }



        /// <summary>
        /// Contains details about the current token being parsed and keeps track of position through the token array.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        private class TokenTracker
        {
            /// <summary>
            /// Index of the token in Tokens that's currently being parsed.
            /// </summary>
            public int CurrentTokenIndex { get; set; }

            /// <summary>
            /// Array of tokens from the QueryJs statement.
            /// </summary>
            public QueryJsToken[] Tokens { private get; set; }

            /// <summary>
            /// Whether the TokenTracker has advanced past the end of the tokens (and no more tokens can be retreived).
            /// </summary>
            public bool PastEndOfTokens
            {
                // An index equal to the count is the normal "past the end" state after consuming
                // the last token. CurrentToken and CurrentTokenText throw in that state, so
                // callers test this first wherever input may legally end.
                get { return this.CurrentTokenIndex >= this.TokenCount; }
            }

            /// <summary>
            /// Position within the query js statement where the token being currently parsed is found.
            /// </summary>
            public int CurrentSourceIndex
            {
                // This throws at the end of the tokens, so it must not be read after the last
                // token has been consumed.
                get { return this.GetToken(this.CurrentTokenIndex).SourceIndex; }
            }

            /// <summary>
            /// Position within the query js statement where the lsat token is found.
            /// </summary>
            public int LastSourceIndex
            {
                // With no tokens this raises the end-of-statement exception at position 0.
                get { return this.GetToken(this.TokenCount - 1).SourceIndex; }
            }

            /// <summary>
            /// Whether there are any more tokens available in the QueryJs statement.
            /// </summary>
            public bool MoreTokens
            {
                // True only when at least one token follows the current one, not merely when the
                // current one exists. With 3 tokens and index 2 this is false even though token 2
                // is still readable.
                get { return this.CurrentTokenIndex + 1 < this.TokenCount; }
            }

            /// <summary>
            /// Text of the next token in the QueryJS statement.
            /// </summary>
            public string NextTokenText
            {
                // This throws when the current token is the last one, so callers check MoreTokens
                // or the remaining count first.
                get { return this.GetToken(this.CurrentTokenIndex + 1).Text; }
            }

            /// <summary>
            /// Number of tokens in the QueryJS statement.
            /// </summary>
            public int TokenCount
            {
                get { return this.Tokens.Length; }
            }

            /// <summary>
            /// Gets the text ofthe next token in the QueryJS statement, and advances past it.
            /// </summary>
            /// <returns>Text of the next token in the QueryJS statement.</returns>
            public string GetNextTokenAndAdvance()
            {
                string result = this.CurrentTokenText;
                this.Advance();

                return result;
            }

            /// <summary>
            /// The current token in the QueryJS statement.
            /// </summary>
            public QueryJsToken CurrentToken
            {
                get { return this.GetToken(this.CurrentTokenIndex); }
            }

            /// <summary>
            /// Text of the current token in the QueryJS statement.
            /// </summary>
            public string CurrentTokenText
            {
                get { return this.CurrentToken.Text; }
            }

            /// <summary>
            /// Advance to the next token in the QueryJs statement.
            /// </summary>
            public void Advance()
            {
                this.CurrentTokenIndex++;
            }

            /// <summary>
            /// Retrieves the QueryJS token at the passed index.
            /// </summary>
            /// <param name="index">Index of the token to retrieve.</param>
            /// <returns>The token at the given index.</returns>
            public QueryJsToken GetToken(int index)
            {
                // Every token read in the parser goes through here, so running off either end
                // raises a QueryJsException and never returns null. Loops such as
                // GatherStringLiteral and the arrow-parameter reader have no end-of-tokens test of
                // their own; unclosed input ends them through this exception.
                if (index < 0)
                    throw new QueryJsException(0, "Unexpected end of statement at 0!");
                // The error is reported at the last token's position so the caret points at the
                // end of the statement. With an empty token array the recursive call asks for
                // index -1, throws, and is swallowed, so the reported position falls back to 0.
                if (index >= this.TokenCount)
                {
                    QueryJsToken token = null;
                    try
                    {
                        token = this.GetToken(this.TokenCount - 1);
                    }
                    catch (QueryJsException) { }
                    int sourceIndex = token == null ? 0 : token.SourceIndex;
                    throw new QueryJsException(sourceIndex, "Unexpected end of statement at " + sourceIndex + ".");
                }

                return this.Tokens[index];
            }
        }



        /// <summary>
        /// Keeps track of options for the current parse.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        private class ParseOptions
        {
            /// <summary>
            /// Instantiates a ParseOptions within the parsing framework.
            /// </summary>
            /// <param name="descendIntoOperators">Whether that can consist of operator statements should be parsed until no further operators can be scanned (e.g. 1 + 1 becomes [1 + 1] and not 1 + [1]).</param>
            /// <param name="stopChainingOperatorsAtToken">The text of a token at which TryParseOperator should stop looking for additional operators (the defined "scope" within which a statement should be parsed).</param>
            /// <param name="minOperatorPrecedence">Lowest precedence level of operator that should be parsed as part of this chain of operations (if the lowlest operator).</param>
            /// <param name="allowedVariableNames">List of variable names that are allowed to be encountered and parsed through.</param>
            public ParseOptions(bool descendIntoOperators, string stopChainingOperatorsAtToken, int minOperatorPrecedence, List<string> allowedVariableNames = null)
            {
                this.DescendIntoOperators = descendIntoOperators;
                this.StopChainingOperatorsAtToken = stopChainingOperatorsAtToken;
                this.MinOperatorPrecedence = minOperatorPrecedence;
                // A null list becomes empty, so IsAllowedVariableName always has a list to search.
                this.AllowedVariableNames = allowedVariableNames ?? new List<string>(0);
            }

            /// <summary>
            /// Whether that can consist of operator statements should be parsed until no further operators can be scanned (e.g. 1 + 1 becomes [1 + 1] and not 1 + [1]).
            /// </summary>
            public bool DescendIntoOperators { get; }

            /// <summary>
            /// The text of a token at which TryParseOperator should stop looking for additional operators (the defined "scope" within which a statement should be parsed).
            /// </summary>
            public string StopChainingOperatorsAtToken { get; }

            /// <summary>
            /// Lowest precedence level of operator that should be parsed as part of this chain of operations (if the lowlest operator).
            /// </summary>
            public int MinOperatorPrecedence { get; }

            /// <summary>
            /// List of variable names that are allowed to be encountered and parsed through.
            /// </summary>
            public List<string> AllowedVariableNames { get; }

            /// <summary>
            /// Determines whether the supplied variable name is allowed for the purpose of this parsing.
            /// </summary>
            /// <param name="variableName">Name of the variable to test.</param>
            /// <returns>True if the variable is allowed, otherwise false.</returns>
            public bool IsAllowedVariableName(string variableName)
            {
                // The match is exact and case-sensitive.
                return this.AllowedVariableNames.Contains(variableName);
            }
        }
    }
}
