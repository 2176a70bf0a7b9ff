/*
 * Immutable pair of a built .NET Regex and the JavaScript g flag, which RegexOptions cannot
 * express. Both regex node types pass it to VisitRegExp.
 */
using System.Text.RegularExpressions;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    public class QueryJsRuntimeRegEx
    {
        public QueryJsRuntimeRegEx(Regex regex, bool isGlobal)
        {
            Regex = regex;
            IsGlobal = isGlobal;
        }

        public Regex Regex { get; }
        public bool IsGlobal { get; }
    }
}
