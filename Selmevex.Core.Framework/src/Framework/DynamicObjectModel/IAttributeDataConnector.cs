using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// Supplies attributes, and their values, to the objects of the dynamic object model: for
    /// example attributes imported from CAD files, or attributes read from an external data
    /// source.
    /// </summary>
    public interface IAttributeDataConnector
    {
        AttributeDataConnectorId Id { get; }

        string DisplayName { get; }

        /// <summary>
        /// The connector's settings, or null when it has none.
        /// </summary>
        ICoreApplicationSettings Preferences { get; }

        /// <summary>
        /// True when a recipe may use the connector in more than one step.
        /// </summary>
        bool MultipleInstancesAllowed { get; }

        IEnumerable<AttributeWiring> SupportedAttributes { get; }

        /// <summary>
        /// The wiring of the attribute with this id, or null when the connector does not supply it.
        /// </summary>
        AttributeWiring GetSupportedAttribute(DynamicAttributeId attributeId);

        bool AttributeAppliesToObjectType(DynamicAttributeId attributeId, IDynamicObjectType objectType);

        /// <summary>
        /// Makes the connector supply the requested attributes. Problems go into outputArgs.
        /// </summary>
        void InitializeSupportedAttributes(IEnumerable<AttributeSettingsRecord> attributeRecords, ICommandOutputArgs outputArgs);

        /// <summary>
        /// Loads the attribute values. Problems go into outputArgs.
        /// </summary>
        void InitializeData(ICommandOutputArgs outputArgs);

        object GetValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId);

        void SetValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId, object value, int actionId);

        void RevertValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId, object originalValue);

        /// <summary>Whether the connector can deliver its attributes now.</summary>
        AttributeDataConnectorStatus CurrentStatus { get; }

        /// <summary>The preference that names the connector's source file; null when it reads no file.</summary>
        string GetPrimaryFilePreferenceKey();
    }
}
