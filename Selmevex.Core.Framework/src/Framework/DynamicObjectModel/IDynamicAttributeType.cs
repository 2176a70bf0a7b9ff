using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// The definition of an attribute: id, names, data type, the connector that supplies its
    /// values, how it is edited and shown, and which recipe actions created it.
    /// </summary>
    public interface IDynamicAttributeType
    {
        DynamicAttributeId Id { get; }

        string DisplayName { get; }

        string ShortDisplayName { get; }

        Type DataType { get; }

        /// <summary>
        /// The connector that supplies the values, or null when the objects hold them.
        /// </summary>
        IAttributeDataConnector DataConnector { get; }

        bool IsReadOnly { get; set; }

        /// <summary>
        /// True when only the possible enumerated values may be set.
        /// </summary>
        bool IsStrictEnumeration { get; }

        /// <summary>
        /// Values offered to the user, or null.
        /// </summary>
        IReadOnlyList<object> PossibleEnumeratedValues { get; }

        /// <summary>
        /// The widget the attribute is shown with, or null for the default.
        /// </summary>
        UiWidgetInfo UserInterfaceWidget { get; }

        OfflineValueRequirement OfflineValueRequirement { get; }

        /// <summary>
        /// True when the value an object had on import is kept as its value.
        /// </summary>
        bool PreserveOriginalValues { get; }

        /// <summary>
        /// True for attributes the application maintains itself rather than the user.
        /// </summary>
        bool IsSystemAttribute { get; }

        bool HasCreatingActionId(int actionId);

        void SetCreatingActionId(int actionId);
    }
}
