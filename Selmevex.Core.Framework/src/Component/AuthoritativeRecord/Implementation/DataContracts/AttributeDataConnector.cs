using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.AuthoritativeRecord.Implementation.DataContracts
{
    /// <summary>
    /// Base of attribute data connectors. It keeps the supported attributes with the object
    /// types each applies to, and reads values that have no live source from the values saved
    /// with the document.
    /// </summary>
    public abstract class AttributeDataConnector : IAttributeDataConnector
    {
        private readonly List<AttributeWiring> supportedAttributes = new List<AttributeWiring>();

        protected AttributeDataConnector(AttributeDataConnectorId id, AttributeDataConnectorModel model)
        {
            Id = id;
            Model = model;
        }

        public AttributeDataConnectorId Id { get; }

        /// <summary>
        /// The host's services, or null.
        /// </summary>
        protected AttributeDataConnectorModel Model { get; }

        /// <summary>
        /// The name shown to users; by default the simple name.
        /// </summary>
        public virtual string DisplayName => SimpleDisplayName;

        /// <summary>
        /// The name without any qualification.
        /// </summary>
        public abstract string SimpleDisplayName { get; }

        public virtual ICoreApplicationSettings Preferences => null;

        public virtual bool MultipleInstancesAllowed => false;

        /// <summary>Healthy unless a connector reports otherwise.</summary>
        public virtual AttributeDataConnectorStatus CurrentStatus => AttributeDataConnectorStatus.Healthy;

        /// <summary>Null: a connector that reads a file names the preference holding it.</summary>
        public virtual string GetPrimaryFilePreferenceKey()
        {
            return null;
        }

        public IEnumerable<AttributeWiring> SupportedAttributes => supportedAttributes.ToArray();

        public AttributeWiring GetSupportedAttribute(DynamicAttributeId attributeId)
        {
            return supportedAttributes.FirstOrDefault(w => w.AttributeType.Id == attributeId);
        }

        public bool AttributeAppliesToObjectType(DynamicAttributeId attributeId, IDynamicObjectType objectType)
        {
            AttributeWiring wiring = GetSupportedAttribute(attributeId);
            return wiring?.ApplicableObjectTypes != null && wiring.ApplicableObjectTypes.CanApplyToObjectType(objectType);
        }

        /// <summary>
        /// Makes the connector supply each requested attribute it does not supply yet, with the
        /// recorded data type, on the recorded object types. A record without a data type cannot
        /// be supplied and is reported in outputArgs.
        /// </summary>
        public virtual void InitializeSupportedAttributes(IEnumerable<AttributeSettingsRecord> attributeRecords, ICommandOutputArgs outputArgs)
        {
            if (attributeRecords == null)
            {
                return;
            }
            foreach (AttributeSettingsRecord record in attributeRecords)
            {
                if (GetSupportedAttribute(record.AttributeId) != null)
                {
                    continue;
                }
                if (record.DataType == null)
                {
                    outputArgs.ErrorMessage = string.Format("{0} cannot supply attribute '{1}' because its data type is not known.", DisplayName, record.AttributeId.Name);
                    continue;
                }
                CoreDynamicObjectTypeCollection objectTypes = new CoreDynamicObjectTypeCollection();
                foreach (IDynamicObjectType objectType in StandardDynamicObjectTypes.AllTypes.Where(t => record.HasObjectType(t.Id)))
                {
                    objectTypes.Add(objectType);
                }
                AddSupportedAttribute(new AttributeWiring(new DynamicAttributeType(this, record.AttributeId, record.AttributeId.Name, record.DataType), objectTypes));
            }
        }

        /// <summary>
        /// Loads the attribute values. The base connector has no data source of its own, so its
        /// values come from the document as they are read.
        /// </summary>
        public virtual void InitializeData(ICommandOutputArgs outputArgs)
        {
        }

        /// <summary>
        /// The value saved with the document for the object and attribute.
        /// </summary>
        public virtual object GetValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId)
        {
            return Model?.GetOfflineValue(nativeAndDynamicObjectContext, attributeId);
        }

        public abstract void SetValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId, object value, int actionId);

        public abstract void RevertValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId, object originalValue);

        /// <summary>
        /// Adds an attribute to those the connector supplies; one with the same id is replaced.
        /// </summary>
        protected void AddSupportedAttribute(AttributeWiring wiring)
        {
            if (wiring == null)
            {
                throw new ArgumentNullException(nameof(wiring));
            }
            supportedAttributes.RemoveAll(w => w.AttributeType.Id == wiring.AttributeType.Id);
            wiring.SortIndex = supportedAttributes.Count;
            supportedAttributes.Add(wiring);
        }
    }
}
