/*
 * Turns a DimensionType into the words shown for it, with one case per named kind and a fallback.
 * The four names for zero share one value, so all of them fall through to the fallback.
 */
using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Display text for dimension kinds, as shown in attributes and inspection reports.
    /// </summary>
    public static class DimensionTypeHelpers
    {
        /// <summary>
        /// The words for the kind, for example "Horizontal Linear"; "None" when the kind is not
        /// known.
        /// </summary>
        public static string GetTextForDimensionType(this DimensionType dimensionType)
        {
            // A switch on the value; the enum's aliases are not separate cases.
            switch (dimensionType)
            {
                case DimensionType.Linear:
                    return "Linear";
                case DimensionType.HorizontalLinear:
                    return "Horizontal Linear";
                case DimensionType.VerticalLinear:
                    return "Vertical Linear";
                case DimensionType.Angular:
                    return "Angular";
                case DimensionType.Radial:
                    return "Radial";
                case DimensionType.Radius:
                    return "Radius";
                case DimensionType.Diameter:
                    return "Diameter";
                case DimensionType.Ordinate:
                    return "Ordinate";
                case DimensionType.HorizontalOrdinate:
                    return "Horizontal Ordinate";
                case DimensionType.VerticalOrdinate:
                    return "Vertical Ordinate";
                case DimensionType.ArcLength:
                    return "Arc Length";
                case DimensionType.Chamfer:
                    return "Chamfer";
                case DimensionType.ZAxis:
                    return "Z Axis";
                case DimensionType.Scalar:
                    return "Scalar";
                // Catches zero, whether written DIM_UNKNOWN, Default, Unknown or None, and any
                // number outside the defined members; for example, (DimensionType)99 gives "None".
                default:
                    return "None";
            }
        }
    }
}
