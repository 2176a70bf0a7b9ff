/*
 * Base for regular expression nodes that maps JavaScript-style modifier letters onto .NET
 * RegexOptions, always in ECMAScript mode, and turns a pattern error into a QueryJsException
 * carrying the node's source index.
 */
using System.Text.RegularExpressions;

using JetBrains.Annotations;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public abstract class QueryJsRegExp : QueryJsAstNode
    {
        protected QueryJsRegExp(int sourceIndex)
            : base(sourceIndex)
        {}

        protected void CreateRegex(bool isCompiled, string pattern, string modifiers, [NotNull] out bool isGlobal, [CanBeNull] out Regex regex)
        {
            var regexOptions = RegexOptions.ECMAScript;
            if (isCompiled)
                regexOptions |= RegexOptions.Compiled;

            // Letters are found with Contains, so order and repeats don't matter and letters other
            // than i, m and g are ignored; for example "gi" gives IgnoreCase with isGlobal true.
            if (modifiers.Contains("i"))
                regexOptions |= RegexOptions.IgnoreCase;

            if (modifiers.Contains("m"))
                regexOptions |= RegexOptions.Multiline;

            isGlobal = modifiers.Contains("g");

            try
            {
                regex = new Regex(pattern, regexOptions);
            }
            catch (System.ArgumentException)
            {
                throw new QueryJsException(SourceIndex, "Error parsing regular expression pattern '" + pattern + "'.");
            }
        }
    }
}
