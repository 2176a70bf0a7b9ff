using System.Text.RegularExpressions;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Older imports through the advanced Creo format named feature instances with an "_AF"
    /// suffix and a number, e.g. "BRACKET_AF2". This recognises and strips that suffix so such
    /// names can be matched with the plain model name.
    /// </summary>
    public static class OldProEngineerAdvancedNameSuffixRegex
    {
        private static readonly Regex Suffix = new Regex(@"_AF\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        public static bool IsMatch(string name)
        {
            return name != null && Suffix.IsMatch(name);
        }

        /// <summary>
        /// The name with the suffix replaced by the given text.
        /// </summary>
        public static string Replace(string name, string replacement)
        {
            return name == null ? null : Suffix.Replace(name, replacement);
        }
    }
}
