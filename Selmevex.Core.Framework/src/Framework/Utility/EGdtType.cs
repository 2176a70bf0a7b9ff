using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Older names of some GD&amp;T kinds, kept as constants of <see cref="GdtType"/> so that code
    /// written against them compares with <c>ICadGdtAnnotation.GdtType</c>.
    /// </summary>
    public static class EGdtType
    {
        /// <summary>
        /// A fillet radius annotation.
        /// </summary>
        public const GdtType FILLETR = GdtType.FilletRadius;

        /// <summary>
        /// An annotation drawn as a styled curve.
        /// </summary>
        public const GdtType STYLIZED_CURVE = GdtType.StylizedCurve;
    }
}
