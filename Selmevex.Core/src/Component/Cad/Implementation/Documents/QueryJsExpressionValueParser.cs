/*
 * Finds the first `name = "value"` assignment in a text and returns the quoted value along with
 * where the match sits.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Selmevex.Core.Component.Cad.Implementation.Documents {
	public class QueryJsExpressionValueParser {
		private readonly Regex regex;

		public QueryJsExpressionValueParser(string name) {
			// The name becomes part of the pattern, not literal text. The lazy group stops at the
			// first closing quote, and Singleline lets the value span line breaks.
			regex = new Regex(name + "\\s*=\\s*\"(.*?)\"", RegexOptions.CultureInvariant | RegexOptions.Singleline | RegexOptions.Compiled);
		}

		/// <summary>
		/// For name "width" and text `a width = "10" b`, this returns "10", index 2 and length 12,
		/// which covers the whole assignment. With no match it returns null, -1 and 0.
		/// </summary>
		public string Parse(string text, out int index, out int length)  {
			var match = regex.Matches(text).Cast<Match>().FirstOrDefault();
			if (match != null) {
				index = match.Index;
				length = match.Length;
				return match.Result("$1");
			} else {
				index = -1;
				length = 0;
				return null;
			}
		}
	}
}
