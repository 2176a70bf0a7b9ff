using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// The object types of a document. There is one set per process; attributes added to a type
    /// apply to every document, so they are cleared when a new project starts.
    /// </summary>
    public static class StandardDynamicObjectTypes
    {
        private static IEventBroker eventBroker;

        public static IDynamicObjectType WorkspaceType { get; } = Create("0E3D5B91-47A2-4C8F-9B16-D2F07A4E6C35", "Workspace");

        public static IDynamicObjectType ComponentType { get; } = Create("6A1F0C84-92D7-4E3B-A5C0-3B8E4F17D92A", "Component");

        public static IDynamicObjectType InstanceType { get; } = Create("B7204E6D-1C95-4A08-8F3E-5D9A2C6B01F7", "Instance");

        public static IDynamicObjectType OccurrenceType { get; } = Create("4C96A2F0-E85B-4D17-B3A9-0F62D7C5E84B", "Occurrence");

        public static IDynamicObjectType ComponentOccurrenceType { get; } = Create("E15B7D3A-0F26-49C4-9E8D-A74C3B02F61E", "Component Occurrence");

        public static IDynamicObjectType GdtType { get; } = Create("9F28C6E1-5D3A-4B70-8A4F-E6B19D07C253", "GD&T");

        public static IDynamicObjectType ViewType { get; } = Create("2D84F1B6-A97C-4E05-B62D-8C3E0A5F91D4", "View");

        public static IDynamicObjectType SupplementalGeometryType { get; } = Create("C50E9A37-6B1D-4F82-9C7E-1A4D8F26B03C", "Supplemental Geometry");

        public static IDynamicObjectType OverlayTextBoxType { get; } = Create("73B6D0F4-2E8A-4C19-A5D3-F9C041E7B68A", "Overlay Text Box");

        public static IDynamicObjectType BodyType { get; } = Create("A0C4E7B2-39F5-4D6E-8B21-6E5F3D90C47B", "Body");

        public static IDynamicObjectType DocumentType { get; } = Create("5E92B08C-D416-4A7F-B3E5-02A7C8F1D96E", "Document");

        public static IDynamicObjectType DocumentPageType { get; } = Create("F8147C3D-6A20-4E9B-95F1-C3D6E0B82A47", "Document Page");

        public static IDynamicObjectType InspectionCharacteristicType { get; } = Create("381D6E5A-B0F7-4C23-A9E4-7D52F1C0B69E", "Inspection Characteristic");

        public static IDynamicObjectType ProcessStepType { get; } = Create("D6A3F92E-1B48-4F0C-87D5-4E9C2B6A1F03", "Process Step");

        /// <summary>
        /// Every type, in a fixed order.
        /// </summary>
        public static IEnumerable<IDynamicObjectType> AllTypes { get; } = Array.AsReadOnly(new[]
        {
            WorkspaceType, ComponentType, InstanceType, OccurrenceType, ComponentOccurrenceType, GdtType, ViewType,
            SupplementalGeometryType, OverlayTextBoxType, BodyType, DocumentType, DocumentPageType,
            InspectionCharacteristicType, ProcessStepType
        });

        /// <summary>
        /// The type with this id, or null.
        /// </summary>
        public static IDynamicObjectType TypeById(DynamicObjectTypeId objectTypeId)
        {
            return AllTypes.FirstOrDefault(type => type.Id == objectTypeId);
        }

        /// <summary>
        /// The id of the attribute of the given type whose display name, short name or id name
        /// is attributeName (tried in that order), or InvalidId.
        /// </summary>
        public static DynamicAttributeId GetAttributeIdByAttributeName(DynamicObjectTypeId objectTypeId, string attributeName)
        {
            IDynamicObjectType type = TypeById(objectTypeId);
            if (type == null || attributeName == null)
            {
                return DynamicAttributeId.InvalidId;
            }
            IDynamicAttributeType[] attributes = type.Attributes.ToArray();
            IDynamicAttributeType attribute = attributes.FirstOrDefault(a => a.DisplayName == attributeName)
                ?? attributes.FirstOrDefault(a => a.ShortDisplayName == attributeName)
                ?? attributes.FirstOrDefault(a => a.Id.Name == attributeName);
            return attribute?.Id ?? DynamicAttributeId.InvalidId;
        }

        /// <summary>
        /// Removes every attribute from every type.
        /// </summary>
        public static void Clear()
        {
            var removed = AllTypes.SelectMany(type => type.Attributes.Select(attribute => attribute.Id)).ToList();
            foreach (IDynamicObjectType type in AllTypes)
            {
                type.Clear();
            }

            NotifyAttributesRemoved(removed);
        }

        /// <summary>
        /// Removes, from every type, the attributes the given recipe action created.
        /// </summary>
        public static void ClearAttributesWithActionId(int actionId)
        {
            var removed = new List<DynamicAttributeId>();
            foreach (IDynamicObjectType type in AllTypes)
            {
                foreach (IDynamicAttributeType attribute in type.Attributes.Where(a => a.HasCreatingActionId(actionId)).ToArray())
                {
                    type.RemoveAttributeWithActionIdAndAttributeId(actionId, attribute.Id);
                    removed.Add(attribute.Id);
                }
            }

            NotifyAttributesRemoved(removed);
        }

        /// <summary>The broker told when attributes are removed from the types (null: nobody).</summary>
        public static void SetEventBroker(IEventBroker broker)
        {
            eventBroker = broker;
        }

        private static void NotifyAttributesRemoved(List<DynamicAttributeId> removed)
        {
            if (removed.Count > 0)
            {
                eventBroker?.ReceiveEvent(BrokeredEventType.AttributeRemoved, removed);
            }
        }

        private static IDynamicObjectType Create(string guid, string displayName)
        {
            return new DynamicObjectType(new DynamicObjectTypeId(new Guid(guid), displayName), displayName);
        }
    }
}
