using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// How an occurrence is restructured. The reorganizer carries out Instance (copy the instance
    /// into the target), Edit (move it there), Copy (copy its component and place the copy), Link
    /// and None; the drag-and-drop and paste names are those same operations.
    /// </summary>
    public enum RestructureType
    {
        Copy,
        Edit,
        Instance,
        Link,
        None,
        NotSpecified,
        Structured,
        DeepCopy = Copy,
        Move = Edit,
        SourceTargetNormal = Instance,
        SourceTargetWithCopy = Copy,
        SourceTargetBlind = Edit,
        SourceTargetMove = Edit
    }
}
