using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Expands recipe variables written as $(name) in strings, for example
    /// "$(projectroot)\parts\a.prt". Names are matched without regard to case; a variable that is
    /// not defined is left in the text as written.
    /// </summary>
    public class ScriptPreprocessor
    {
        private static readonly Regex VariablePattern = new Regex(@"\$\((?<name>[^()]+)\)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly Dictionary<string, string> variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ScriptPreprocessor(IDictionary<string, string> preprocessorVariables)
        {
            if (preprocessorVariables != null)
            {
                foreach (var variable in preprocessorVariables)
                {
                    variables[variable.Key] = variable.Value;
                }
            }
        }

        /// <summary>
        /// Returns the text with every defined variable replaced by its value; null stays null.
        /// </summary>
        public string Process(string text)
        {
            if (string.IsNullOrEmpty(text) || variables.Count == 0)
            {
                return text;
            }

            return VariablePattern.Replace(text, match =>
            {
                string value;
                return variables.TryGetValue(match.Groups["name"].Value.Trim(), out value) ? value : match.Value;
            });
        }
    }
}
