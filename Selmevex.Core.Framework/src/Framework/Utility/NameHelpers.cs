using System;
using System.Collections.Generic;
using System.Globalization;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Makes names for new items that do not clash with the names already in use.
    /// </summary>
    public static class NameHelpers
    {
        /// <summary>
        /// Returns the base name followed by the separator and a number one higher than any number
        /// already used that way, e.g. "View 3" after "View 1" and "View 2". Without
        /// alwaysAppendNumber the base name itself is returned while it is free. Names are compared
        /// ignoring case.
        /// </summary>
        public static string GenerateNextName(IEnumerable<string> existingNames, string baseName, bool alwaysAppendNumber, char separator = ' ')
        {
            baseName = baseName ?? string.Empty;
            string prefix = baseName + separator;
            bool baseNameUsed = false;
            int highestNumber = 0;

            foreach (string name in existingNames)
            {
                if (name == null)
                {
                    continue;
                }

                if (string.Equals(name, baseName, StringComparison.OrdinalIgnoreCase))
                {
                    baseNameUsed = true;
                }
                else if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                         && int.TryParse(name.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int number))
                {
                    highestNumber = System.Math.Max(highestNumber, number);
                }
            }

            if (!alwaysAppendNumber && !baseNameUsed)
            {
                return baseName;
            }

            // A used base name counts as number one, so the next free name is "Name 2".
            if (baseNameUsed && highestNumber == 0)
            {
                highestNumber = 1;
            }

            return prefix + (highestNumber + 1).ToString(CultureInfo.InvariantCulture);
        }
    }
}
