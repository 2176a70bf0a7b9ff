/*
 * A regular expression whose pattern and modifiers come from other nodes. Each Accept first visits
 * both child nodes and turns their results into strings. It then builds a fresh, non-compiled
 * Regex through CreateRegex, so a bad pattern fails only during visiting, reported with this
 * node's source index. The new QueryJsRuntimeRegEx and the node itself go to VisitRegExp.
 */
using System.Text.RegularExpressions;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    public class QueryJsDynamicRegExp : QueryJsRegExp
    {
        public QueryJsDynamicRegExp(int sourceIndex, QueryJsAstNode patternNode, QueryJsAstNode modifiersNode) : base(
            sourceIndex)
        {
            PatternNode = patternNode;
            ModifiersNode = modifiersNode;
        }

        public QueryJsAstNode PatternNode { get; }
        public QueryJsAstNode ModifiersNode { get; }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            string pattern = PatternNode.Accept(visitor).ToString();
            string modifiers = ModifiersNode.Accept(visitor).ToString();
            bool isGlobal;
            Regex regex;
            CreateRegex(false, pattern, modifiers, out isGlobal, out regex);
            return visitor.VisitRegExp(SourceIndex, new QueryJsRuntimeRegEx(regex, isGlobal), this);
        }
    }
}
