using System;
using System.Collections.Generic;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// A dialog that lets the user edit a settings object (DataSource) and confirm or cancel.
    /// </summary>
    public interface IOptionsView
    {
        string Title { get; set; }

        object DataSource { get; set; }

        /// <summary>True when the user confirmed the changes.</summary>
        bool OkToApplyChanges { get; }

        /// <summary>Shows the dialog and returns when the user closes it.</summary>
        void GetUserInput();
    }
}
