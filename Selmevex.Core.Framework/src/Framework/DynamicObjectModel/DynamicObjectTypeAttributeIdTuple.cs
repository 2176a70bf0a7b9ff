/*
 * A key pairing an object type id with an attribute id, equal when both parts are equal. Equality
 * of the type part rests on DynamicObjectTypeId's own comparison, so two type ids with the same
 * Guid but different debug names still match.
 */
using System;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// An attribute id together with the object type it is used on.
    /// </summary>
    [Serializable]
    public sealed class DynamicObjectTypeAttributeIdTuple : IEquatable<DynamicObjectTypeAttributeIdTuple>
    {
        public DynamicObjectTypeAttributeIdTuple(DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId)
        {
            ObjectTypeId = objectTypeId;
            AttributeId = attributeId;
        }

        public DynamicObjectTypeId ObjectTypeId { get; }

        public DynamicAttributeId AttributeId { get; }

        public bool Equals(DynamicObjectTypeAttributeIdTuple other)
        {
            // object.Equals handles a null type id on either side.
            return other != null && Equals(ObjectTypeId, other.ObjectTypeId) && AttributeId == other.AttributeId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DynamicObjectTypeAttributeIdTuple);
        }

        public override int GetHashCode()
        {
            // A null type id hashes as 0 before being combined with the attribute id's hash.
            return ((ObjectTypeId != null ? ObjectTypeId.GetHashCode() : 0) * 397) ^ AttributeId.GetHashCode();
        }
    }
}
