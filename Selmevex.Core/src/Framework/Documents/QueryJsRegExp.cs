/*
 * Shared base for regular-expression nodes. CreateRegex turns a pattern and a JavaScript-style
 * modifier string into a .NET Regex plus a separate global flag. The compiled subclass calls it
 * once when it is built; the dynamic subclass calls it on every visit.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    public abstract class QueryJsRegExp : QueryJsAstNode
    {
        protected QueryJsRegExp(int sourceIndex) : base(sourceIndex)
        {
        }

        protected void CreateRegex(bool isCompiled, string pattern, string modifiers, out bool isGlobal,
            out Regex regex)
        {
            // ECMAScript matching may be combined only with IgnoreCase, Multiline and Compiled;
            // adding any other option makes the Regex constructor throw.
            var regexOptions = RegexOptions.ECMAScript;
            if (isCompiled)
            {
                regexOptions |= RegexOptions.Compiled;
            }

            if (modifiers.Contains("i"))
            {
                regexOptions |= RegexOptions.IgnoreCase;
            }

            if (modifiers.Contains("m"))
            {
                regexOptions |= RegexOptions.Multiline;
            }

            // The g modifier has no RegexOptions counterpart, so it travels beside the Regex as
            // isGlobal. Letters other than i, m and g are ignored; for example, "gi" gives
            // IgnoreCase and isGlobal true.
            isGlobal = modifiers.Contains("g");
            try
            {
                // An invalid pattern surfaces as ArgumentException, which is rethrown as a
                // QueryJsException carrying this node's source index.
                regex = new Regex(pattern, regexOptions);
            }
            catch (ArgumentException)
            {
                throw new QueryJsException(SourceIndex,
                    "Error parsing regular expression pattern '" + pattern + "'.");
            }
        }
    }
}
