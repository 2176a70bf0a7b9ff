using System.Collections.Generic;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// A type of object in the dynamic object model, such as components or views, with the
    /// attributes its objects have.
    /// </summary>
    public interface IDynamicObjectType
    {
        DynamicObjectTypeId Id { get; }

        string DisplayName { get; }

        IEnumerable<IDynamicAttributeType> Attributes { get; }

        /// <summary>
        /// The attributes defined on this type itself.
        /// </summary>
        IEnumerable<IDynamicAttributeType> OwnAttributes { get; }

        int AttributeCount { get; }

        /// <summary>
        /// The attribute with this id, or null.
        /// </summary>
        IDynamicAttributeType GetAttribute(DynamicAttributeId attributeId);

        /// <summary>
        /// The attribute with this id defined on this type itself, or null.
        /// </summary>
        IDynamicAttributeType GetOwnAttribute(DynamicAttributeId attributeId);

        /// <summary>
        /// Adds the attribute; one with the same id is replaced.
        /// </summary>
        void AddAttribute(IDynamicAttributeType attribute);

        /// <summary>
        /// Removes the attribute with this id if the given action created it. Returns true when
        /// it was removed.
        /// </summary>
        bool RemoveAttributeWithActionIdAndAttributeId(int actionId, DynamicAttributeId attributeId);

        /// <summary>
        /// Removes every attribute.
        /// </summary>
        void Clear();
    }
}
