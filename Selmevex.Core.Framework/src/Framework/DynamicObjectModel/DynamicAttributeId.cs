using System;
using System.Globalization;
using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// Identifies an attribute of the dynamic object model: a Guid plus a name. Usually the Guid
    /// alone identifies the attribute and the name is for people. Imported attributes all share
    /// one Guid (<see cref="ImportedAttributeIdBase"/>) and are told apart by name; an id can
    /// also be made name-significant explicitly. The text form is "guid:name".
    /// </summary>
    [Serializable]
    public struct DynamicAttributeId : IEquatable<DynamicAttributeId>
    {
        /// <summary>
        /// The Guid shared by all attributes imported from CAD files.
        /// </summary>
        public static readonly Guid ImportedAttributeIdBase = new Guid("6F1D2A8E-3B7C-4E15-9A60-2C4D8B1E5F37");

        public static readonly DynamicAttributeId InvalidId = new DynamicAttributeId(Guid.Empty, string.Empty);

        /// <summary>
        /// Stands for "no attribute" in query columns.
        /// </summary>
        public static readonly DynamicAttributeId EmptyId = new DynamicAttributeId(new Guid("0B6E37C2-95D4-4F0A-8E21-7A3F6C9D1B48"), "(empty)");

        /// <summary>
        /// Stands for "any one attribute" in queries.
        /// </summary>
        public static readonly DynamicAttributeId WildcardId = new DynamicAttributeId(new Guid("A4C85E19-6D2B-47F3-B0E8-5193D7A62C0F"), "*");

        /// <summary>
        /// Stands for "every attribute" in queries.
        /// </summary>
        public static readonly DynamicAttributeId AllId = new DynamicAttributeId(new Guid("3E9F0B71-C82A-4D56-9B14-E6A07D35F2C8"), "(all)");

        private readonly Guid id;
        private readonly string name;
        private readonly bool nameIsSignificant;

        public DynamicAttributeId(Guid id, string name)
            : this(id, name, false)
        {
        }

        /// <param name="nameIsSignificant">True when the name takes part in equality.</param>
        public DynamicAttributeId(Guid id, string name, bool nameIsSignificant)
        {
            this.id = id;
            this.name = name ?? string.Empty;
            this.nameIsSignificant = nameIsSignificant || id == ImportedAttributeIdBase;
        }

        /// <summary>
        /// Parses the text written by ToString or ToCompressedString, or a recipe's "guid (Name)"
        /// (a '(' before any ':') as FormatId reads it.
        /// </summary>
        public DynamicAttributeId(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }
            int separator = text.IndexOf(':');
            int open = text.IndexOf('(');
            if (open >= 0 && (separator < 0 || open < separator))
            {
                var named = new FormatId(text);
                this = new DynamicAttributeId(named.Id, named.Name);
                return;
            }
            string guidText = separator < 0 ? text : text.Substring(0, separator);
            string parsedName = separator < 0 ? string.Empty : text.Substring(separator + 1);
            bool significant = guidText.StartsWith("!", StringComparison.Ordinal);
            this = new DynamicAttributeId(Guid.Parse(significant ? guidText.Substring(1) : guidText), parsedName, significant);
        }

        public Guid Id => id;

        public string Name => name ?? string.Empty;

        /// <summary>
        /// An imported attribute's id, which is told apart from other imported attributes by its
        /// name.
        /// </summary>
        public static DynamicAttributeId CreateImportedId(string name)
        {
            return new DynamicAttributeId(ImportedAttributeIdBase, name, true);
        }

        /// <summary>
        /// The short text form: the Guid without separators, then ':' and the name. A leading '!'
        /// marks an explicitly name-significant id.
        /// </summary>
        public string ToCompressedString()
        {
            return Prefix() + id.ToString("N", CultureInfo.InvariantCulture) + ":" + Name;
        }

        public override string ToString()
        {
            return Prefix() + id.ToString("D", CultureInfo.InvariantCulture) + ":" + Name;
        }

        public bool Equals(DynamicAttributeId other)
        {
            if (id != other.id)
            {
                return false;
            }
            return !(nameIsSignificant || other.nameIsSignificant) || string.Equals(Name, other.Name, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is DynamicAttributeId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return id == ImportedAttributeIdBase ? id.GetHashCode() ^ Name.GetHashCode() : id.GetHashCode();
        }

        public static bool operator ==(DynamicAttributeId left, DynamicAttributeId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(DynamicAttributeId left, DynamicAttributeId right)
        {
            return !left.Equals(right);
        }

        private string Prefix()
        {
            return nameIsSignificant && id != ImportedAttributeIdBase ? "!" : string.Empty;
        }
    }
}
