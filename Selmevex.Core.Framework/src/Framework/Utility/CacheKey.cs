/*
 * Joins an object id and an attribute id into one immutable key whose equality and hash both
 * depend on the two ids, so it can key a dictionary.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Key of a value kept for one attribute of one object.
    /// </summary>
    public sealed class CacheKey : IEquatable<CacheKey>
    {
        public CacheKey(DynamicObjectId objectId, DynamicAttributeId attributeId)
        {
            ObjectId = objectId;
            AttributeId = attributeId;
        }

        public DynamicObjectId ObjectId { get; }

        public DynamicAttributeId AttributeId { get; }

        public bool Equals(CacheKey other)
        {
            // The default comparers defer to each id type's own Equals.
            return other != null
                   && EqualityComparer<DynamicObjectId>.Default.Equals(ObjectId, other.ObjectId)
                   && EqualityComparer<DynamicAttributeId>.Default.Equals(AttributeId, other.AttributeId);
        }

        public override bool Equals(object obj)
        {
            // Null or any object that is not a CacheKey gives false through the typed overload.
            return Equals(obj as CacheKey);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the product wrap instead of throwing; for id hashes 2 and 5 the
                // result is 2 * 397 = 794, and 794 XOR 5 = 799.
                return (EqualityComparer<DynamicObjectId>.Default.GetHashCode(ObjectId) * 397)
                       ^ EqualityComparer<DynamicAttributeId>.Default.GetHashCode(AttributeId);
            }
        }
    }
}
