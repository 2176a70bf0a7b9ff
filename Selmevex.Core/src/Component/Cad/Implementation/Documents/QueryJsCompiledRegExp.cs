/*
 * Holds a regular expression literal whose pattern and modifiers are known when the node is built,
 * so the Regex is created once and the same wrapper is reused on every visit.
 */
using System.Text.RegularExpressions;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class QueryJsCompiledRegExp : QueryJsRegExp
    {
        public QueryJsCompiledRegExp(int sourceIndex, string pattern, string modifiers)
            : base(sourceIndex)
        {
            bool isGlobal;
            Regex regex;
            // Compiled is passed as true; a bad pattern throws QueryJsException here, during
            // construction, not on a later visit.
            CreateRegex(true, pattern, modifiers, out isGlobal, out regex);
            runtimeRegEx = new QueryJsRuntimeRegEx(regex, isGlobal);
        }

        public bool IsGlobal { get { return runtimeRegEx.IsGlobal; } }
        public Regex Regex { get { return runtimeRegEx.Regex; } }

        public override object Accept(IQueryJsAstNodeVisitor visitor)
        {
            return visitor.VisitRegExp(SourceIndex, runtimeRegEx, this);
        }

        private readonly QueryJsRuntimeRegEx runtimeRegEx;
    }
}
