using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// One attribute requested from a data connector, with the object types it is to be added
    /// to and, where known, its data type.
    /// </summary>
    [Serializable]
    public class AttributeSettingsRecord
    {
        private readonly List<DynamicObjectTypeId> objectTypeIds = new List<DynamicObjectTypeId>();

        /// <summary>
        /// Tuples for other attributes than attributeId are ignored.
        /// </summary>
        public AttributeSettingsRecord(DynamicAttributeId attributeId, IEnumerable<DynamicObjectTypeAttributeIdTuple> tuples, Type dataType)
        {
            AttributeId = attributeId;
            DataType = dataType;
            if (tuples != null)
            {
                foreach (DynamicObjectTypeAttributeIdTuple tuple in tuples.Where(t => t.AttributeId == attributeId))
                {
                    if (!objectTypeIds.Contains(tuple.ObjectTypeId))
                    {
                        objectTypeIds.Add(tuple.ObjectTypeId);
                    }
                }
            }
        }

        public DynamicAttributeId AttributeId { get; }

        /// <summary>
        /// The data type, or null when the recipe did not record it.
        /// </summary>
        public Type DataType { get; }

        public int TupleCount => objectTypeIds.Count;

        public bool HasObjectType(DynamicObjectTypeId objectTypeId)
        {
            return objectTypeIds.Contains(objectTypeId);
        }

        public void RemoveTuple(DynamicObjectTypeAttributeIdTuple tuple)
        {
            if (tuple.AttributeId == AttributeId)
            {
                objectTypeIds.Remove(tuple.ObjectTypeId);
            }
        }

        public IList<DynamicObjectTypeAttributeIdTuple> ToTuples()
        {
            return objectTypeIds.Select(typeId => new DynamicObjectTypeAttributeIdTuple(typeId, AttributeId)).ToList();
        }

        public AttributeSettingsRecord DeepCopy()
        {
            return new AttributeSettingsRecord(AttributeId, ToTuples(), DataType);
        }
    }
}
