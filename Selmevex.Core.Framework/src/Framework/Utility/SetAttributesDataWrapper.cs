/*
 * Collects the attribute inspector's edits per object type, creating each type's data on first use
 * and raising DataChanged once each edit has been applied. Delete-related edits also set
 * DeletedAttributesDirty, which this class never clears. AllData returns an array copy, so callers
 * may enumerate it while edits continue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The attribute inspector's edits, one SetAttributesData per object type.</summary>
    public class SetAttributesDataWrapper : ISetAttributesDataWrapper
    {
        /// <summary>
        /// Entries are only ever added; no member removes a type.
        /// </summary>
        private readonly Dictionary<DynamicObjectTypeId, ISetAttributesData> data = new Dictionary<DynamicObjectTypeId, ISetAttributesData>();

        public event EventHandler DataChanged;

        public IEnumerable<KeyValuePair<DynamicObjectTypeId, ISetAttributesData>> AllData
        {
            get { return data.ToArray(); }
        }

        public int AttributeValueCount
        {
            // Summed over all object types; zero before any edit.
            get { return data.Values.Sum(d => d.AttributeValueCount); }
        }

        public bool DeletedAttributesDirty { get; set; }

        public void AddOrUpdateAttributeValue(DynamicObjectTypeId objectTypeId, ModifiedAttributeValue value)
        {
            DataOf(objectTypeId).AddOrUpdateAttributeValue(value);
            OnDataChanged();
        }

        public void AddDeletedAttribute(DynamicObjectTypeId objectTypeId, LateBindingAttributeId attributeId)
        {
            DataOf(objectTypeId).AddOrUpdateDeletedAttribute(attributeId);
            DeletedAttributesDirty = true;
            OnDataChanged();
        }

        public void RemoveDeletedAttribute(DynamicObjectTypeId objectTypeId, LateBindingAttributeId attributeId)
        {
            DataOf(objectTypeId).RemoveDeletedAttribute(attributeId);
            DeletedAttributesDirty = true;
            OnDataChanged();
        }

        public void SetAttributeDeleteMode(DynamicObjectTypeId objectTypeId, AttributeDeleteMode deleteMode)
        {
            DataOf(objectTypeId).DeleteAttributesMode = deleteMode;
            DeletedAttributesDirty = true;
            OnDataChanged();
        }

        /// <summary>
        /// Creating on demand means even RemoveDeletedAttribute on an untouched type leaves an
        /// empty entry that AllData then lists.
        /// </summary>
        private ISetAttributesData DataOf(DynamicObjectTypeId objectTypeId)
        {
            ISetAttributesData typeData;
            if (!data.TryGetValue(objectTypeId, out typeData))
            {
                typeData = new SetAttributesData();
                data.Add(objectTypeId, typeData);
            }

            return typeData;
        }

        private void OnDataChanged()
        {
            // Runs after the edit, so handlers see the new state; with no subscribers nothing
            // happens.
            DataChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
