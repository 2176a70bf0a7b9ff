using System.Collections.Generic;
using System.Xml;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The attribute changes of a change-attributes step: new values, and which attributes to
    /// delete in which mode. A copy is taken before it is applied to each entity.
    /// </summary>
    public interface ISetAttributesData : System.ICloneable
    {
        IEnumerable<ModifiedAttributeValue> AttributeValues { get; }

        int AttributeValueCount { get; }

        IEnumerable<LateBindingAttributeId> DeletedAttributes { get; }

        int DeletedAttributeCount { get; }

        AttributeDeleteMode DeleteAttributesMode { get; set; }

        /// <summary>
        /// Adds the value, replacing one for the same attribute.
        /// </summary>
        void AddOrUpdateAttributeValue(ModifiedAttributeValue modifiedAttributeValue);

        /// <summary>
        /// The value for the attribute, or null.
        /// </summary>
        ModifiedAttributeValue GetAttributeValue(DynamicAttributeId attributeId);

        void RemoveAttributeValueById(DynamicAttributeId attributeId);

        void AddOrUpdateDeletedAttribute(LateBindingAttributeId attributeId);

        void RemoveDeletedAttribute(LateBindingAttributeId attributeId);

        void ClearDeletedAttributes();

        void ReadXml(XmlReader reader);

        void WriteXml(XmlWriter writer);
    }
}
