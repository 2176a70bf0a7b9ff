using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The kind of a dimension annotation. Documents store the number of the member. The first
    /// four names all mean "no particular kind".
    /// </summary>
    public enum DimensionType
    {
        DIM_UNKNOWN = 0,
        Default = DIM_UNKNOWN,
        Unknown = DIM_UNKNOWN,
        None = DIM_UNKNOWN,

        Linear = 1,
        HorizontalLinear = 2,
        VerticalLinear = 3,
        Angular = 4,
        Radial = 5,
        Radius = 6,
        Diameter = 7,
        Ordinate = 8,
        HorizontalOrdinate = 9,
        VerticalOrdinate = 10,
        ArcLength = 11,
        Chamfer = 12,
        ZAxis = 13,
        Scalar = 14
    }
}
