using System;
using System.Globalization;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A decimal number read from text, for tolerance arithmetic without binary rounding: 10.2
    /// minus 0.1 is exactly 10.1, and the number of decimals written is kept ("10.20" + "0.1"
    /// gives "10.30"). Text that is not a number gives a bad value, and any sum or difference with
    /// a bad value is bad too.
    /// </summary>
    public struct PreciseValue
    {
        private readonly decimal value;

        private readonly bool isValid;

        private PreciseValue(decimal value, bool isValid)
        {
            this.value = value;
            this.isValid = isValid;
        }

        /// <summary>
        /// Reads a number written with a '.' decimal point, an optional sign and an optional
        /// exponent. Empty or other text gives a bad value.
        /// </summary>
        public static PreciseValue Parse(string text)
        {
            bool ok = decimal.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal parsed);
            return new PreciseValue(ok ? parsed : 0m, ok);
        }

        public static PreciseValue operator +(PreciseValue left, PreciseValue right)
        {
            return Combine(left, right, (a, b) => a + b);
        }

        public static PreciseValue operator -(PreciseValue left, PreciseValue right)
        {
            return Combine(left, right, (a, b) => a - b);
        }

        /// <summary>
        /// The number as text with a '.' decimal point, or the given text when the value is bad.
        /// </summary>
        public string ToStringWithBadValueBackup(string badValueText)
        {
            return isValid ? value.ToString(CultureInfo.InvariantCulture) : badValueText;
        }

        public override string ToString()
        {
            return ToStringWithBadValueBackup(string.Empty);
        }

        private static PreciseValue Combine(PreciseValue left, PreciseValue right, Func<decimal, decimal, decimal> operation)
        {
            if (!left.isValid || !right.isValid)
            {
                return new PreciseValue(0m, false);
            }

            try
            {
                return new PreciseValue(operation(left.value, right.value), true);
            }
            catch (OverflowException)
            {
                return new PreciseValue(0m, false);
            }
        }
    }
}
