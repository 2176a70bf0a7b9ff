using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Arguments of a step that sets or deletes attribute values of one entity.
    /// </summary>
    public interface IChangeAttributesCommandArgs : IFingerprintBasedArgs
    {
        /// <summary>
        /// Gets or sets the values and deletions this step applies.
        /// </summary>
        ISetAttributesData Settings { get; set; }

        /// <summary>
        /// Gets or sets the object type the step applies to.
        /// </summary>
        DynamicObjectTypeId ApplicableObjectTypeId { get; set; }

        IEnumerable<ModifiedAttributeValue> AttributeValues { get; }

        IEnumerable<LateBindingAttributeId> DeletedAttributes { get; }

        void AddOrUpdateAttributeValue(ModifiedAttributeValue modifiedAttributeValue);

        void RemoveAttributeValueById(DynamicAttributeId attributeId);
    }
}
