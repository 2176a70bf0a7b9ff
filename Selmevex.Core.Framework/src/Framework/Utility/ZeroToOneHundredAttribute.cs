using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Marks a numeric setting whose value runs from 0 to 100, so property grids edit it with a
    /// slider.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ZeroToOneHundredAttribute : Attribute
    {
    }
}
