using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// How much of a recipe was thrown away when erroneous command arguments were discarded.
    /// </summary>
    public enum ECommandsDiscarded
    {
        None,
        Some,
        All
    }
}
