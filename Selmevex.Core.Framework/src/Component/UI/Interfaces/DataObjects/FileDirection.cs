using System;
using System.Collections.Generic;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// Whether a file dialog or an import/export step reads or writes. Open is the dialog's name
    /// for an import and Save for an export, so each pair is one value.
    /// </summary>
    public enum FileDirection
    {
        Export,
        Import,
        Open = Import,
        Save = Export
    }
}
