using System.Collections.Generic;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// An object of the dynamic object model: it has a type and attribute values. Every value
    /// has an original value (as imported) and may have a value set by a recipe action, which
    /// can be reverted; attributes can also be deleted from the object.
    /// </summary>
    public interface IDynamicObject
    {
        DynamicObjectId UniqueId { get; }

        IDynamicObjectType ObjectType { get; }

        object GetAttributeValue(DynamicAttributeId attributeId);

        string GetAttributeValueAsText(DynamicAttributeId attributeId);

        bool HasAttribute(DynamicAttributeId attributeId);

        void SetAttributeValue(DynamicAttributeId attributeId, object value, int setterActionId);

        void RevertAttributeValue(DynamicAttributeId attributeId);

        DynamicValidationResult ValidateValue(DynamicAttributeId attributeId, object value);

        object GetOriginalAttributeValue(DynamicAttributeId attributeId);

        bool HasValueBeenSet(DynamicAttributeId attributeId);

        bool HasValueBeenSetByAction(DynamicAttributeId attributeId, HashSet<int> actionIds);

        string GetOriginalAttributeValueAsText(DynamicAttributeId attributeId);

        /// <summary>
        /// Makes the original values of these attributes the current values.
        /// </summary>
        void PreserveAttributeValues(DynamicAttributeId[] idsToPreserve);

        void SetOriginalValue(DynamicAttributeId attributeId, object value);

        void DeleteAttribute(DynamicAttributeId attributeId);

        void DeleteAllAttributes();

        void UndeleteAttribute(DynamicAttributeId attributeId);

        /// <summary>
        /// Returns true when any attribute was deleted before.
        /// </summary>
        bool UndeleteAllAttributes();

        bool IsAttributeDeleted(DynamicAttributeId attributeId);

        IEnumerable<DynamicAttributeId> DeletedAttributeIds { get; }

        IEnumerable<IDynamicAttributeType> AttributesNotDeleted { get; }

        /// <summary>
        /// The ids of the objects of the given type this object refers to.
        /// </summary>
        HashSet<DynamicObjectId> GetObjectCollectionIds(DynamicObjectTypeId objectTypeId);
    }
}
