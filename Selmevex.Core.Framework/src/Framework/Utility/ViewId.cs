using System;
using System.Globalization;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Identifies a named view; unique across documents and stable when the view is saved and read back.
    /// </summary>
    [Serializable]
    public sealed class ViewId : IEquatable<ViewId>
    {
        public static readonly ViewId InvalidId = new ViewId(Guid.Empty);

        private readonly Guid id;

        public ViewId(Guid id)
        {
            this.id = id;
        }

        /// <summary>
        /// Parses the text written by ToString.
        /// </summary>
        public ViewId(string text)
            : this(Guid.Parse(text))
        {
        }

        /// <summary>
        /// A new, unique id.
        /// </summary>
        public static ViewId CreateNewId()
        {
            return new ViewId(Guid.NewGuid());
        }

        public override string ToString()
        {
            return id.ToString("D", CultureInfo.InvariantCulture);
        }

        public bool Equals(ViewId other)
        {
            return !ReferenceEquals(other, null) && id == other.id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ViewId);
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        public static bool operator ==(ViewId left, ViewId right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(ViewId left, ViewId right)
        {
            return !(left == right);
        }
    }
}
