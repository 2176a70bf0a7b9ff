using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// The definition of an attribute, as made by a data connector or by the document itself.
    /// </summary>
    [Serializable]
    public class DynamicAttributeType : IDynamicAttributeType
    {
        /// <summary>
        /// Option bit: the attribute cannot be edited.
        /// </summary>
        public const long ReadOnlyOption = 1;

        /// <summary>
        /// Option bit: only the possible enumerated values may be set.
        /// </summary>
        public const long StrictEnumerationOption = 2;

        /// <summary>
        /// Option bit: the value an object had on import is kept as its value.
        /// </summary>
        public const long PreserveOriginalValuesOption = 4;

        /// <summary>
        /// Option bit: the application maintains the attribute itself.
        /// </summary>
        public const long SystemAttributeOption = 8;

        private readonly HashSet<int> creatingActionIds = new HashSet<int>();
        private readonly List<object> possibleEnumeratedValues;

        /// <summary>
        /// An editable attribute whose values are not saved offline.
        /// </summary>
        public DynamicAttributeType(IAttributeDataConnector dataConnector, DynamicAttributeId id, string displayName, Type dataType)
            : this(dataConnector, id, displayName, dataType, AttributeOfflineRequirement.None, 0L, null, null)
        {
        }

        /// <param name="options">A combination of the option bits of this class.</param>
        /// <param name="shortDisplayName">A short name, or null to use the display name.</param>
        /// <param name="possibleEnumeratedValues">The values offered to the user, or null.</param>
        public DynamicAttributeType(IAttributeDataConnector dataConnector, DynamicAttributeId id, string displayName, Type dataType,
            AttributeOfflineRequirement offlineRequirement, long options, string shortDisplayName, IEnumerable<object> possibleEnumeratedValues)
        {
            DataConnector = dataConnector;
            Id = id;
            DisplayName = displayName ?? id.Name;
            ShortDisplayName = shortDisplayName ?? DisplayName;
            DataType = dataType;
            // Only preserved values go into the document's attribute section; the values of an
            // optional attribute are kept by its connector (imported attributes write their own).
            OfflineValueRequirement = offlineRequirement == AttributeOfflineRequirement.Preserved
                ? OfflineValueRequirement.Preserved
                : OfflineValueRequirement.None;
            IsReadOnly = (options & ReadOnlyOption) != 0;
            IsStrictEnumeration = (options & StrictEnumerationOption) != 0;
            IsSystemAttribute = (options & SystemAttributeOption) != 0;
            PreserveOriginalValues = (options & PreserveOriginalValuesOption) != 0 || offlineRequirement == AttributeOfflineRequirement.Preserved;
            this.possibleEnumeratedValues = possibleEnumeratedValues != null ? new List<object>(possibleEnumeratedValues) : null;
        }

        public DynamicAttributeId Id { get; }

        public string DisplayName { get; }

        public string ShortDisplayName { get; }

        public Type DataType { get; }

        public IAttributeDataConnector DataConnector { get; }

        public bool IsReadOnly { get; set; }

        public bool IsStrictEnumeration { get; }

        public IReadOnlyList<object> PossibleEnumeratedValues => possibleEnumeratedValues?.AsReadOnly();

        public UiWidgetInfo UserInterfaceWidget { get; set; }

        public OfflineValueRequirement OfflineValueRequirement { get; }

        public bool PreserveOriginalValues { get; }

        public bool IsSystemAttribute { get; }

        public bool HasCreatingActionId(int actionId)
        {
            return creatingActionIds.Contains(actionId);
        }

        public void SetCreatingActionId(int actionId)
        {
            creatingActionIds.Add(actionId);
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
