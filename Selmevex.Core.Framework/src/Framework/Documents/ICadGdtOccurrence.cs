using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The occurrence of a GD&amp;T annotation under a component occurrence.
    /// </summary>
    public interface ICadGdtOccurrence : ICadDisplayableChildOccurrence
    {
        ICadGdtAnnotation Gdt { get; }

        bool IsBalloon { get; }

        /// <summary>
        /// The entities of the product that the annotation's associations resolve to.
        /// </summary>
        IEnumerable<IFingerprintable> GetAssociatedEntities();

        bool IsAnnotation3D { get; }
    }
}
