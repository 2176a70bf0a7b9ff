using System.Linq;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// Resolves late-binding attribute references against object types.
    /// </summary>
    public class LateBindingAttributeIdResolver
    {
        /// <summary>
        /// A reference by name to the attribute of the given type that currently has that name;
        /// the reference keeps the attribute's data connector so it can be told apart from
        /// attributes of the same name supplied by other connectors.
        /// </summary>
        public static LateBindingAttributeId CreateLateBindingAttributeId(DynamicObjectTypeId objectTypeId, string attributeName)
        {
            IDynamicAttributeType attribute = StandardDynamicObjectTypes.TypeById(objectTypeId)?.Attributes
                .FirstOrDefault(a => a.DisplayName == attributeName);
            return new LateBindingAttributeId(attributeName, attribute?.DataConnector?.Id);
        }

        /// <summary>
        /// The id the reference stands for on the given type: the id itself when it is set,
        /// otherwise the id of the attribute with the referenced name (and connector, if given).
        /// Returns InvalidId when nothing matches.
        /// </summary>
        public DynamicAttributeId GetAttributeId(IDynamicObjectType objectType, LateBindingAttributeId attributeId)
        {
            if (attributeId == null)
            {
                return DynamicAttributeId.InvalidId;
            }
            if (attributeId.AttributeId != DynamicAttributeId.InvalidId || string.IsNullOrEmpty(attributeId.AttributeName))
            {
                return attributeId.AttributeId;
            }
            if (objectType == null)
            {
                return DynamicAttributeId.InvalidId;
            }
            bool anyConnector = attributeId.DataConnectorId == AttributeDataConnectorId.InvalidId;
            IDynamicAttributeType attribute = objectType.Attributes.FirstOrDefault(a =>
                a.DisplayName == attributeId.AttributeName &&
                (anyConnector || (a.DataConnector != null && a.DataConnector.Id == attributeId.DataConnectorId)));
            return attribute?.Id ?? DynamicAttributeId.InvalidId;
        }
    }
}
