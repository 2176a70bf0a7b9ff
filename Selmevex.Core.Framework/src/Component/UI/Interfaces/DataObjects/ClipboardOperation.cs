using System;
using System.Collections.Generic;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// How the occurrences came onto the clipboard. The copy and cut commands record the
    /// "Instances" names and the paste commands and the tree read the short ones: they are the
    /// same operations.
    /// </summary>
    public enum ClipboardOperation
    {
        Copy,
        Cut,
        CopyInstances = Copy,
        CutInstances = Cut
    }
}
