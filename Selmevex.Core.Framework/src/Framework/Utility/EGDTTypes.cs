using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Older names of some GD&amp;T kinds, kept as constants of <see cref="GdtType"/> so that code
    /// written against them compares with <c>ICadGdtAnnotation.GdtType</c>.
    /// </summary>
    public static class EGDTTypes
    {
        /// <summary>
        /// A balloon placed in 3D by inspection planning.
        /// </summary>
        public const GdtType Balloon3D = GdtType.InspectionBalloon;
    }
}
