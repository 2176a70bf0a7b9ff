using System;

namespace Selmevex.Core.Framework.Primitives
{
    /// <summary>
    /// What a primitive group is drawn for: ordinary geometry, cosmetic lines or wireframe curves.
    /// </summary>
    public enum GroupType
    {
        Default = 0,
        COSMETIC = 1,

        /// <summary>A wireframe curve of a part (e.g. a sketch curve).</summary>
        Curve = 2
    }
}
