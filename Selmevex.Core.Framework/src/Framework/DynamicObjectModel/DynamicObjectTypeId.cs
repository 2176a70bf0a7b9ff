using System;
using System.Globalization;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// Identifies a type of the dynamic object model by Guid. The debug name is for people only
    /// and is not part of equality or of the text form.
    /// </summary>
    [Serializable]
    public sealed class DynamicObjectTypeId : IEquatable<DynamicObjectTypeId>
    {
        public static readonly DynamicObjectTypeId InvalidId = new DynamicObjectTypeId(Guid.Empty, "Invalid");

        /// <summary>
        /// The type of the items of a custom collection in a query.
        /// </summary>
        public static readonly DynamicObjectTypeId CustomCollection = new DynamicObjectTypeId(new Guid("C7D2E9A4-1F36-4B8D-A5E0-93B61C7F2D58"), "CustomCollection");

        public DynamicObjectTypeId(Guid id, string debugName)
        {
            Id = id;
            DebugName = debugName ?? string.Empty;
        }

        /// <summary>
        /// Parses the text written by ToString.
        /// </summary>
        public DynamicObjectTypeId(string text)
            : this(Guid.Parse(text), string.Empty)
        {
        }

        public Guid Id { get; }

        public string DebugName { get; }

        public override string ToString()
        {
            return Id.ToString("D", CultureInfo.InvariantCulture);
        }

        public bool Equals(DynamicObjectTypeId other)
        {
            return !ReferenceEquals(other, null) && Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DynamicObjectTypeId);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public static bool operator ==(DynamicObjectTypeId left, DynamicObjectTypeId right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(DynamicObjectTypeId left, DynamicObjectTypeId right)
        {
            return !(left == right);
        }
    }
}
