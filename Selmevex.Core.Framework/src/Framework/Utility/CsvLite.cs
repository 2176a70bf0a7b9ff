namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Minimal CSV writing.
    /// </summary>
    public static class CsvLite
    {
        /// <summary>
        /// The value as one CSV field: quoted, with inner quotes doubled, when it contains a comma,
        /// a quote or a line break; otherwise unchanged. Null gives an empty field.
        /// </summary>
        public static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return value;
            }

            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
