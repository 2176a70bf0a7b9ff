using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A tessellated mesh of a part, its tessellation settings and its display faces.
    /// </summary>
    public interface ICadSharableMeshData : ICadSharableHeavyData
    {
        PartMesh GetMesh();

        MeshControls GetMeshControls();

        uint TimeStamp { get; }

        bool IsDoubleSided { get; }

        int NumberOfPolygons { get; set; }

        /// <summary>
        /// The B-rep variant slot the mesh was made from.
        /// </summary>
        int SourceBrepVariantKey { get; }

        int FaceCount { get; }

        IEnumerable<ICadFace> GetFaces();

        ICadFace FindFaceByPid(int facePid);

        IList<ICadFace> FindFacesByFingerprint(ICoreFingerprint fingerprint);

        void AddFace(ICadVizFace face);

        /// <summary>
        /// Makes one display face per face of the mesh.
        /// </summary>
        void PopulateVizFaceData(ICadPart ownerPart1);
    }
}
