using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Converts the stored and the imported forms of a tolerance annotation type into
    /// <see cref="GdtType"/>.
    /// </summary>
    public static class GdtTypeHelpers
    {
        /// <summary>
        /// Converts the number written for a type (its integer value); an empty, unreadable or
        /// unknown number gives <see cref="GdtType.Unknown"/>.
        /// </summary>
        public static GdtType ConvertFromNumber(string number)
        {
            int value;
            if (!int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                || !Enum.IsDefined(typeof(GdtType), value))
            {
                return GdtType.Unknown;
            }
            return (GdtType)value;
        }

        /// <summary>
        /// Converts a type name, ignoring case, spaces, hyphens and underscores, so
        /// "Feature Control Frame" and "FeatureControlFrame" give the same type. An unknown name
        /// gives <see cref="GdtType.Unknown"/>.
        /// </summary>
        public static GdtType ConvertFromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return GdtType.Unknown;
            }

            string wanted = Simplify(name);
            foreach (GdtType type in Enum.GetValues(typeof(GdtType)))
            {
                if (Simplify(type.ToString()) == wanted)
                {
                    return type;
                }
            }
            return GdtType.Unknown;
        }

        private static string Simplify(string name)
        {
            return new string(name.Where(c => c != ' ' && c != '-' && c != '_').ToArray()).ToUpperInvariant();
        }
    }
}
