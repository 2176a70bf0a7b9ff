// Stand-in for the CAD system's database API: checks and repairs symbol names.
using System.Linq;
using System.Text;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Symbol names are 1 to 255 characters without control characters or any of &lt;&gt;/\":;?*|,=`.
    /// Older file versions also refuse anything but letters, digits, '-', '_' and '$'.
    /// </summary>
    public static class SymbolUtilityServices
    {
        private const string ForbiddenCharacters = "<>/\\\":;?*|,=`";
        private const int MaxNameLength = 255;

        /// <summary>
        /// Replaces each character a name may not hold by '_' and cuts the name to the longest
        /// allowed; with forOlderVersions, the rules of older file versions apply.
        /// </summary>
        public static string RepairSymbolName(string name, bool forOlderVersions)
        {
            if (name == null)
            {
                throw new Runtime.Exception("eInvalidInput");
            }
            var repaired = new StringBuilder(name.Length);
            foreach (char c in name.Take(MaxNameLength))
            {
                repaired.Append(IsAllowed(c, forOlderVersions) ? c : '_');
            }
            return repaired.ToString();
        }

        internal static bool IsValidName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.Length <= MaxNameLength && name.All(c => IsAllowed(c, false));
        }

        private static bool IsAllowed(char c, bool forOlderVersions)
        {
            if (forOlderVersions)
            {
                return c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '$');
            }
            return !char.IsControl(c) && ForbiddenCharacters.IndexOf(c) < 0;
        }
    }
}
