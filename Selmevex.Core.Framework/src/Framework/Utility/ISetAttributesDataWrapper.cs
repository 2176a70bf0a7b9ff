using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The attribute edits of the attribute inspector, kept per object type: values to set,
    /// attributes to delete and the delete mode.
    /// </summary>
    public interface ISetAttributesDataWrapper
    {
        /// <summary>Raised after every change.</summary>
        event EventHandler DataChanged;

        /// <summary>The edits of each object type that has any.</summary>
        IEnumerable<KeyValuePair<DynamicObjectTypeId, ISetAttributesData>> AllData { get; }

        /// <summary>The number of values to set, over all object types.</summary>
        int AttributeValueCount { get; }

        /// <summary>True when the deletions or delete modes were edited since this was last cleared.</summary>
        bool DeletedAttributesDirty { get; set; }

        void AddOrUpdateAttributeValue(DynamicObjectTypeId objectTypeId, ModifiedAttributeValue value);

        void AddDeletedAttribute(DynamicObjectTypeId objectTypeId, LateBindingAttributeId attributeId);

        void RemoveDeletedAttribute(DynamicObjectTypeId objectTypeId, LateBindingAttributeId attributeId);

        void SetAttributeDeleteMode(DynamicObjectTypeId objectTypeId, AttributeDeleteMode deleteMode);
    }
}
