/*
 * Wraps a Guid so that animation sequences get a typed id that compares by value. ToString writes
 * the Guid in a fixed invariant form that the string constructor parses back. Equals, GetHashCode
 * and the == and != operators all compare the wrapped Guid, and a null reference counts as equal
 * only to another null.
 */
using System;
using System.Globalization;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Identifies an animation sequence; unique across documents and stable in recipes.
    /// </summary>
    [Serializable]
    public sealed class AnimationSequenceId : IEquatable<AnimationSequenceId>
    {
        public static readonly AnimationSequenceId InvalidId = new AnimationSequenceId(Guid.Empty);

        private readonly Guid id;

        public AnimationSequenceId(Guid id)
        {
            this.id = id;
        }

        /// <summary>
        /// Parses the text written by ToString.
        /// </summary>
        public AnimationSequenceId(string text)
            : this(Guid.Parse(text))
        {
        }

        /// <summary>
        /// A new, unique id.
        /// </summary>
        public static AnimationSequenceId NewId()
        {
            return new AnimationSequenceId(Guid.NewGuid());
        }

        public override string ToString()
        {
            // The "D" format gives 32 hex digits in hyphenated groups, which Guid.Parse reads back
            // unchanged.
            return id.ToString("D", CultureInfo.InvariantCulture);
        }

        public bool Equals(AnimationSequenceId other)
        {
            // Null is never equal to an instance; otherwise two separate objects holding the same
            // Guid count as equal.
            return !ReferenceEquals(other, null) && id == other.id;
        }

        public override bool Equals(object obj)
        {
            // An object of another type becomes null through "as", so the comparison returns
            // false.
            return Equals(obj as AnimationSequenceId);
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        public static bool operator ==(AnimationSequenceId left, AnimationSequenceId right)
        {
            // The null check on the left side stops a null left operand from throwing.
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(AnimationSequenceId left, AnimationSequenceId right)
        {
            return !(left == right);
        }
    }
}
