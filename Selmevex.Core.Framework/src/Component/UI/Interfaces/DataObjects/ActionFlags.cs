using System;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>The kinds of recipe actions a query drives (shown as stickers in the query lists).</summary>
    [Flags]
    public enum ActionFlags
    {
        None = 0,
        Reorganize = 1 << 0,
        Delete = 1 << 1,
        Collapse = 1 << 2,
        ChangeAttributes = 1 << 3,
        Simplify = 1 << 4,
        InspectionCharacteristic = 1 << 5,
        ProcessPlanning = 1 << 6,
        Animation = 1 << 7
    }
}
