/*
 * Serves the standard attributes straight from the document objects. The constructor registers
 * three string attributes through Wiring, and only the published name is editable. GetValue picks
 * a source by attribute id. Any other id falls to the base lookup, which returns null here because
 * the base is given no model. SetValue writes only the published name of an ICadDagBase and throws
 * for everything else. RevertValue goes back through SetValue, so the same rule holds when
 * undoing.
 */
using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.AuthoritativeRecord.Implementation.DataContracts
{
    /// <summary>
    /// The standard attributes every document has, read from the document objects themselves:
    /// the published name of components and instances, the name of occurrences, and the kind of
    /// entity (an occurrence shows the kind of entity it places). Recipes with an import add these
    /// attributes through an AddAttributesCmd for this connector.
    /// </summary>
    public class StandardDataConnector : AttributeDataConnector
    {
        public StandardDataConnector()
            : base(KnownDataConnectorIds.Standard, null)
        {
            // AddSupportedAttribute numbers each wiring by how many came before it, so this order
            // fixes the SortIndex values: PublishedName 0, OccurrenceName 1, TypeOfEntity 2.
            AddSupportedAttribute(Wiring(StandardAttributeIds.PublishedName, true,
                StandardDynamicObjectTypes.ComponentType, StandardDynamicObjectTypes.InstanceType));
            AddSupportedAttribute(Wiring(StandardAttributeIds.OccurrenceName, false, StandardDynamicObjectTypes.OccurrenceType));
            AddSupportedAttribute(Wiring(StandardAttributeIds.TypeOfEntity, false,
                StandardDynamicObjectTypes.ComponentType, StandardDynamicObjectTypes.InstanceType, StandardDynamicObjectTypes.OccurrenceType));
        }

        public override string SimpleDisplayName => "Standard Attributes";

        public override object GetValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId)
        {
            if (attributeId == StandardAttributeIds.PublishedName)
            {
                return (nativeAndDynamicObjectContext as ICadDagBase)?.PublishedName;
            }
            if (attributeId == StandardAttributeIds.OccurrenceName)
            {
                return OccurrenceName(nativeAndDynamicObjectContext);
            }
            if (attributeId == StandardAttributeIds.TypeOfEntity)
            {
                return TypeText(nativeAndDynamicObjectContext);
            }
            // Only ids not handled above reach this line; the base reads Model, which is null for
            // this connector, so the result is null.
            return base.GetValue(nativeAndDynamicObjectContext, attributeId);
        }

        /// <summary>
        /// Only the published name can be changed; the other attributes are read-only.
        /// </summary>
        public override void SetValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId, object value, int actionId)
        {
            // The pattern binds dagObject only when the object is an ICadDagBase, so both a wrong
            // attribute and a wrong object kind end in the exception.
            if (attributeId != StandardAttributeIds.PublishedName || !(nativeAndDynamicObjectContext is ICadDagBase dagObject))
            {
                throw new InvalidOperationException("The standard attribute '" + attributeId.Name + "' cannot be changed on this object.");
            }
            // A value that is not a string is stored as null rather than rejected.
            dagObject.PublishedName = value as string;
        }

        public override void RevertValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId, object originalValue)
        {
            // A revert of a read-only attribute throws just as a set would; -1 fills the action
            // id.
            SetValue(nativeAndDynamicObjectContext, attributeId, originalValue, -1);
        }

        private static string OccurrenceName(IDynamicObject occurrence)
        {
            // A component occurrence is named by its DAG component and a child occurrence by the
            // entity it references; any other object, or a missing target, gives null.
            switch (occurrence)
            {
                case ICadComponentOccurrence componentOccurrence:
                    return componentOccurrence.DagComponent?.Name;
                case ICadChildOccurrence childOccurrence:
                    return childOccurrence.ReferencedEntity?.Name;
                default:
                    return null;
            }
        }

        private static string TypeText(IDynamicObject dynamicObject)
        {
            switch (dynamicObject)
            {
                // The when guards send an occurrence with a null target past its case, on to the
                // later cases.
                case ICadComponentOccurrence componentOccurrence when componentOccurrence.DagComponent != null:
                    return EntityTypeHelpers.GetOccurrenceText(componentOccurrence.DagComponent.TypeOfEntity);
                case ICadChildOccurrence childOccurrence when childOccurrence.ReferencedEntity != null:
                    return EntityTypeHelpers.GetOccurrenceText(childOccurrence.ReferencedEntity.TypeOfEntity);
                // The occurrence cases come first, so an occurrence with a target shows its
                // target's kind through GetOccurrenceText rather than being caught here.
                case ICadEntity entity:
                    return entity.TypeOfEntity.ToString();
                default:
                    return null;
            }
        }

        private AttributeWiring Wiring(DynamicAttributeId attributeId, bool canEdit, params IDynamicObjectType[] objectTypes)
        {
            var applicableTypes = new CoreDynamicObjectTypeCollection();
            foreach (IDynamicObjectType objectType in objectTypes)
            {
                applicableTypes.Add(objectType);
            }
            // An editable attribute gets option flags 0; any other gets ReadOnlyOption. No offline
            // value is required.
            var attribute = new DynamicAttributeType(this, attributeId, attributeId.Name, typeof(string),
                AttributeOfflineRequirement.None, canEdit ? 0L : DynamicAttributeType.ReadOnlyOption, null, null);
            return new AttributeWiring(attribute, applicableTypes, canEdit);
        }
    }
}
