using System;

namespace Selmevex.Core.Framework.Primitives
{
    /// <summary>
    /// What a primitive group is drawn for: ordinary geometry or cosmetic lines.
    /// </summary>
    public enum GroupType
    {
        Default = 0,
        COSMETIC = 1
    }
}
