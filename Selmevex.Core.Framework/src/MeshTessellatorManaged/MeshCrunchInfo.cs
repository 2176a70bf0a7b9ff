using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;

namespace MeshTessellatorManaged
{
    /// <summary>
    /// The input, settings and output of one mesh optimisation run.
    /// </summary>
    public class MeshCrunchInfo
    {
        /// <summary>
        /// The mesh as it came from the part or body.
        /// </summary>
        public PartMesh InMesh { get; set; }

        /// <summary>
        /// The mesh actually optimised (usually InMesh with its vertices welded).
        /// </summary>
        public PartMesh MeshToCrunch { get; set; }

        /// <summary>
        /// Receives the optimised mesh.
        /// </summary>
        public PartMesh OutMesh { get; set; }

        public MeshControls MeshSettings { get; set; }

        public ICadPart Part { get; set; }

        /// <summary>
        /// Set by the optimiser; a fresh stamp for every optimised mesh.
        /// </summary>
        public uint TimeStamp { get; set; }

        /// <summary>
        /// Set by the optimiser: true when the mesh is not closed, so its back faces can be seen.
        /// </summary>
        public bool IsDoubleSided { get; set; }

        /// <summary>
        /// Polygons the caller expects hole removal to take away; the optimiser removes that many
        /// fewer itself.
        /// </summary>
        public int ExpectedPolyReductionDueToRemoveHoles { get; set; }

        public IOutputArgs Result { get; set; }
    }
}
