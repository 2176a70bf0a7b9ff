/*
 * A regular-expression literal whose pattern and modifiers are fixed in the source. The base
 * class's CreateRegex builds a compiled Regex once, in the constructor, so a bad pattern raises
 * QueryJsException while the tree is being built. Every visit hands the same QueryJsRuntimeRegEx
 * to VisitRegExp.
 */
using System.Text.RegularExpressions;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    public class QueryJsCompiledRegExp : QueryJsRegExp
    {
        private readonly QueryJsRuntimeRegEx runtimeRegEx;

        public QueryJsCompiledRegExp(int sourceIndex, string pattern, string modifiers)
            : base(sourceIndex)
        {
            bool isGlobal;
            Regex regex;
            CreateRegex(true, pattern, modifiers, out isGlobal, out regex);
            runtimeRegEx = new QueryJsRuntimeRegEx(regex, isGlobal);
        }

        public bool IsGlobal => runtimeRegEx.IsGlobal;
        public Regex Regex => runtimeRegEx.Regex;

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitRegExp(SourceIndex, runtimeRegEx, this);
        }
    }
}
