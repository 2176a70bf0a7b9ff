using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A drawable child of a component (GD&amp;T, supplemental geometry, body, overlay text box):
    /// it belongs to one owner component and carries its own primitives.
    /// </summary>
    public interface ICadDisplayableChild : ICadEntity
    {
        ICadDagComponent OwnerComponent { get; set; }

        int OwnerComponentId { get; }

        Primitives.Primitives VisualRepresentation { get; set; }

        string PublishedName { get; set; }

        string OriginalPublishedName { get; set; }

        bool IsDeleted { get; set; }

        CadGeometricSignature GeometricSignature { get; }
    }
}
