using System;
using System.Globalization;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Identifies a file format adapter by a GUID, with a readable name for messages and recipes.
    /// Two ids are equal when their GUIDs are equal; the name is only for display. The text form is
    /// "guid (Name)", and the string constructor reads it back as well as a bare GUID.
    /// </summary>
    [Serializable]
    public sealed class FormatId : IEquatable<FormatId>
    {
        /// <summary>
        /// No format: an import or export step with this id picks its format from the file name.
        /// </summary>
        public static readonly FormatId InvalidId = new FormatId(Guid.Empty, "InvalidId");

        /// <summary>
        /// Matches any format, for settings that apply to every format.
        /// </summary>
        public static readonly FormatId WildcardId = new FormatId(new Guid("5c4d2f0e-8a3b-4e61-9d27-1f0b6e9a7c35"), "WildcardId");

        public FormatId(Guid id, string name)
        {
            Id = id;
            Name = name ?? string.Empty;
        }

        /// <summary>
        /// Reads the text written by <see cref="ToString"/>: a GUID, optionally followed by the
        /// name in parentheses. Text without a GUID throws FormatException.
        /// </summary>
        public FormatId(string text)
        {
            string trimmed = text.Trim();
            int open = trimmed.IndexOf('(');
            string guidPart = open < 0 ? trimmed : trimmed.Substring(0, open).Trim();
            Id = Guid.Parse(guidPart);

            if (open >= 0)
            {
                int close = trimmed.LastIndexOf(')');
                Name = close > open ? trimmed.Substring(open + 1, close - open - 1) : trimmed.Substring(open + 1);
            }
            else
            {
                Name = string.Empty;
            }
        }

        public Guid Id { get; }

        public string Name { get; }

        public bool Equals(FormatId other)
        {
            return !ReferenceEquals(other, null) && Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FormatId);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public static bool operator ==(FormatId left, FormatId right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(FormatId left, FormatId right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return Name.Length == 0
                ? Id.ToString("D", CultureInfo.InvariantCulture)
                : string.Format(CultureInfo.InvariantCulture, "{0} ({1})", Id.ToString("D", CultureInfo.InvariantCulture), Name);
        }
    }
}
