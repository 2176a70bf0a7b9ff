/*
 * Wraps a Guid as a value-like id for attribute data connectors. Equality, hashing and both
 * operators compare the wrapped Guid, and ToString writes it as 36 hyphenated characters.
 */
using System;
using System.Globalization;
using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// Identifies an attribute data connector; recipes refer to connectors by this id.
    /// </summary>
    [Serializable]
    public sealed class AttributeDataConnectorId : IEquatable<AttributeDataConnectorId>
    {
        /// <summary>
        /// A shared instance; because equality is by Guid, any id built from the same Guid compares
        /// equal to it.
        /// </summary>
        public static readonly AttributeDataConnectorId InvalidId = new AttributeDataConnectorId(Guid.Empty);

        private readonly Guid id;

        public AttributeDataConnectorId(Guid id)
        {
            this.id = id;
        }

        /// <summary>
        /// Parses the text written by ToString, or a recipe's "guid (Name)" as FormatId reads it.
        /// </summary>
        public AttributeDataConnectorId(string text)
            : this(new FormatId(text).Id)
        {
        }

        public override string ToString()
        {
            return id.ToString("D", CultureInfo.InvariantCulture);
        }

        public bool Equals(AttributeDataConnectorId other)
        {
            // ReferenceEquals keeps the null test away from the overloaded == and !=, which call
            // back into Equals.
            return !ReferenceEquals(other, null) && id == other.id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AttributeDataConnectorId);
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        public static bool operator ==(AttributeDataConnectorId left, AttributeDataConnectorId right)
        {
            // Two nulls are equal and a null never equals a non-null; otherwise it defers to
            // Equals.
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(AttributeDataConnectorId left, AttributeDataConnectorId right)
        {
            return !(left == right);
        }
    }
}
