using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The occurrence of a supplemental geometry under a component occurrence.
    /// </summary>
    public interface ICadSupplementalGeometryOccurrence : ICadDisplayableChildOccurrence
    {
        ICadSupplementalGeometry SupplementalGeometry { get; }
    }
}
