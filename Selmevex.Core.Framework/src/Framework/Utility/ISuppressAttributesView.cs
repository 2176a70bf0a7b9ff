using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The dialog in which the user ticks the imported attributes to suppress, one category per
    /// object type.
    /// </summary>
    public interface ISuppressAttributesView
    {
        /// <summary>
        /// Lists the attributes of one object type under its display name; ticks made in the view
        /// change the items of the list.
        /// </summary>
        void AddCategory(string categoryName, BindingList<AttributeSuppressionItem> items);

        /// <summary>
        /// Shows the dialog and tells whether the user accepted the changes.
        /// </summary>
        bool CommitChanges { get; }
    }
}
