/*
 * Pairs a built Regex with the global flag, which RegexOptions cannot hold, so visitors receive
 * both as one value.
 */
using System.Text.RegularExpressions;
using JetBrains.Annotations;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class QueryJsRuntimeRegEx
    {
        public QueryJsRuntimeRegEx(Regex regex, bool isGlobal)
        {
            Regex = regex;
            IsGlobal = isGlobal;
        }

        public Regex Regex { get; private set; }
        public bool IsGlobal { get; private set; }
    }
}
