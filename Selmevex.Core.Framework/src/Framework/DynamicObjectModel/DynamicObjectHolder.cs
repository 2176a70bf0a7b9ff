/*
 * Gives derived objects the dynamic object interface by forwarding every attribute member to one
 * DynamicObject built in the constructor. The holder passes itself as that object's owner, so data
 * connectors get the holder as their context when reading, setting or reverting values. The type,
 * the value state and the deletion marks all live in the DynamicObject, and the holder adds only
 * the abstract UniqueId. It holds no object collections, so collection lookups return an empty
 * set.
 */
using System.Collections.Generic;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// Base of the objects that are dynamic objects by holding a <see cref="DynamicObject"/> for
    /// their attribute values: every attribute member hands on to it. They hold no collections of
    /// other objects.
    /// </summary>
    public abstract class DynamicObjectHolder : IDynamicObject
    {
        /// <summary>
        /// The same instance is handed to the DynamicObject, so ObjectType here and the type the
        /// values are checked against stay the same object.
        /// </summary>
        private readonly IDynamicObjectType objectType;

        protected DynamicObjectHolder(IDynamicObjectType objectType)
        {
            this.objectType = objectType;
            // DynamicObject's constructor only stores the owner, so no connector is called with
            // this half-built object before a derived constructor has run.
            Values = new DynamicObject(objectType, this);
        }

        /// <summary>
        /// Derived classes decide how the object is identified within the document.
        /// </summary>
        public abstract DynamicObjectId UniqueId { get; }

        public IDynamicObjectType ObjectType
        {
            get { return objectType; }
        }

        /// <summary>
        /// Gets the attribute values of this object.
        /// </summary>
        protected DynamicObject Values { get; }

        /// <summary>
        /// Null for a deleted attribute; otherwise the connector's value, then an action's value,
        /// then the imported value.
        /// </summary>
        public object GetAttributeValue(DynamicAttributeId attributeId)
        {
            return Values.GetAttributeValue(attributeId);
        }

        public string GetAttributeValueAsText(DynamicAttributeId attributeId)
        {
            return Values.GetAttributeValueAsText(attributeId);
        }

        public bool HasAttribute(DynamicAttributeId attributeId)
        {
            return Values.HasAttribute(attributeId);
        }

        /// <summary>
        /// Throws DynamicAttributeNotFoundException when the type lacks the attribute; for a
        /// connector attribute, the first change records the connector's value as the original.
        /// </summary>
        public void SetAttributeValue(DynamicAttributeId attributeId, object value, int setterActionId)
        {
            Values.SetAttributeValue(attributeId, value, setterActionId);
        }

        /// <summary>
        /// Drops the action's value, and a connector is handed back the original value so it can
        /// restore it.
        /// </summary>
        public void RevertAttributeValue(DynamicAttributeId attributeId)
        {
            Values.RevertAttributeValue(attributeId);
        }

        public DynamicValidationResult ValidateValue(DynamicAttributeId attributeId, object value)
        {
            return Values.ValidateValue(attributeId, value);
        }

        public object GetOriginalAttributeValue(DynamicAttributeId attributeId)
        {
            return Values.GetOriginalAttributeValue(attributeId);
        }

        public bool HasValueBeenSet(DynamicAttributeId attributeId)
        {
            return Values.HasValueBeenSet(attributeId);
        }

        public bool HasValueBeenSetByAction(DynamicAttributeId attributeId, HashSet<int> actionIds)
        {
            return Values.HasValueBeenSetByAction(attributeId, actionIds);
        }

        public string GetOriginalAttributeValueAsText(DynamicAttributeId attributeId)
        {
            return Values.GetOriginalAttributeValueAsText(attributeId);
        }

        /// <summary>
        /// Preserved values are recorded with action id -1, so HasValueBeenSet becomes true for
        /// them.
        /// </summary>
        public void PreserveAttributeValues(DynamicAttributeId[] idsToPreserve)
        {
            Values.PreserveAttributeValues(idsToPreserve);
        }

        /// <summary>
        /// Not checked against the type, so originals of attributes outside the schema can be
        /// stored.
        /// </summary>
        public void SetOriginalValue(DynamicAttributeId attributeId, object value)
        {
            Values.SetOriginalValue(attributeId, value);
        }

        public void DeleteAttribute(DynamicAttributeId attributeId)
        {
            Values.DeleteAttribute(attributeId);
        }

        public void DeleteAllAttributes()
        {
            Values.DeleteAllAttributes();
        }

        public void UndeleteAttribute(DynamicAttributeId attributeId)
        {
            Values.UndeleteAttribute(attributeId);
        }

        /// <summary>
        /// True when at least one attribute had been deleted before the marks were cleared.
        /// </summary>
        public bool UndeleteAllAttributes()
        {
            return Values.UndeleteAllAttributes();
        }

        public bool IsAttributeDeleted(DynamicAttributeId attributeId)
        {
            return Values.IsAttributeDeleted(attributeId);
        }

        /// <summary>
        /// Each read returns a copy, so callers can delete or undelete while iterating it.
        /// </summary>
        public IEnumerable<DynamicAttributeId> DeletedAttributeIds
        {
            get { return Values.DeletedAttributeIds; }
        }

        public IEnumerable<IDynamicAttributeType> AttributesNotDeleted
        {
            get { return Values.AttributesNotDeleted; }
        }

        /// <summary>
        /// A new empty set on every call; the type id is not looked at.
        /// </summary>
        public HashSet<DynamicObjectId> GetObjectCollectionIds(DynamicObjectTypeId objectTypeId)
        {
            return new HashSet<DynamicObjectId>();
        }
    }
}
