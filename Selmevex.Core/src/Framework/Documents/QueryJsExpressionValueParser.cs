namespace Selmevex.Core.Framework.Documents
{
    using System;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Extracts an attribute value from an expression.
    /// </summary>
    public class QueryJsExpressionValueParser
    {
        private readonly Regex regex;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryJsExpressionValueParser"/> class.
        /// </summary>
        /// <param name="name">The tag value to find.</param>
        public QueryJsExpressionValueParser(string name)
        {
            // The name is inserted into the pattern unescaped, so regex metacharacters in it act
            // as pattern syntax. The lazy group stops at the first closing quote, so a value
            // cannot contain a double quote. Singleline lets the value span line breaks; for
            // example, title = "a b" gives "a b".
            this.regex = new Regex(
                name + "\\s*=\\s*\"(.*?)\"",
                RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Parse text.
        /// </summary>
        /// <param name="text">The text to search.</param>
        /// <param name="index">The index the attribute expression was found at or -1 if not found.</param>
        /// <param name="length">If index is -1, this will be 0, otherwise it is the length of the attribute expression found.</param>
        /// <returns>The text value or null if not found.</returns>
        public string Parse(string text, out int index, out int length)
        {
            // Only the first match is used, so when the attribute appears more than once the
            // earliest occurrence wins.
            var match = this.regex.Matches(text).Cast<Match>().FirstOrDefault();
            if (match != null)
            {
                index = match.Index;
                length = match.Length;
                // "$1" is the captured quoted content; index and length cover the whole
                // name="value" expression, not just the value.
                return match.Result("$1");
            }
            else
            {
                index = -1;
                length = 0;
                return null;
            }
        }
    }
}
