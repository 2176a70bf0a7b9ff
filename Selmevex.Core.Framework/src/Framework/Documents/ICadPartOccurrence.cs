using System;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// An occurrence of a part; a leaf of the component occurrence tree.
    /// </summary>
    public interface ICadPartOccurrence : ICadComponentOccurrence
    {
        ICadPart ReferencedPart { get; }

        int BodyNodesCount { get; }

        /// <summary>
        /// The colour that replaces the part's own colours for this occurrence; null for none.
        /// </summary>
        Color4f OverrideColor { get; set; }

        PartMesh GetMesh();

        /// <summary>
        /// The referenced part's latest mesh data with its mesh controls; null without geometry.
        /// </summary>
        ICadSharableMeshData GetSharableMesh();
        /// <summary>
        /// A stand-in body occurrence id for a part without bodies, so that its mesh path has the
        /// body step that collapsing expects.
        /// </summary>
        int BodyOccurrenceIdToSupportLegacyStylePartOccurrence { get; set; }

        float? OverrideOpacityToDisplay { get; }

        float? QueryViewOverrideOpacity { get; set; }

        bool ViewFlashing { get; set; }

        Color4f ViewOverrideColor { get; set; }
    }
}
