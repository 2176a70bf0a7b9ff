/*
 * Represents a regular expression whose pattern and modifiers are child expressions, so a new
 * Regex is built on every visit rather than once at construction.
 */
using System.Text.RegularExpressions;

using JetBrains.Annotations;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class QueryJsDynamicRegExp : QueryJsRegExp
    {
        public QueryJsDynamicRegExp(int sourceIndex, [NotNull] QueryJsAstNode patternNode, [NotNull] QueryJsAstNode modifiersNode)
            : base(sourceIndex)
        {
            PatternNode = patternNode;
            ModifiersNode = modifiersNode;
        }

        [NotNull] public QueryJsAstNode PatternNode { get; private set; }
        [NotNull] public QueryJsAstNode ModifiersNode { get; private set; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            // The pattern is evaluated before the modifiers, and each result is turned into text
            // with ToString.
            string pattern = PatternNode.Accept(visitor).ToString();
            string modifiers = ModifiersNode.Accept(visitor).ToString();
            bool isGlobal;
            Regex regex;
            // Not compiled, since the Regex lives only for this visit; a bad pattern raises
            // QueryJsException during evaluation.
            CreateRegex(false, pattern, modifiers, out isGlobal, out regex);
            return visitor.VisitRegExp(SourceIndex, new QueryJsRuntimeRegEx(regex, isGlobal), this);
        }
    }
}
