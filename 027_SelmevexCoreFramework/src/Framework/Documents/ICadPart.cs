using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A part component: bodies, faces and the tessellated meshes kept per variant slot.
    /// </summary>
    public interface ICadPart : ICadDagComponent, IDisposable
    {
        BBox BBox { get; set; }

        Color4f DefaultColor { get; set; }

        IEnumerable<ICadBody> Bodies { get; }

        int BodiesCount { get; }

        IEnumerable<ICadModifiableBody> ModifiableBodies { get; }

        bool AreAllOccurrencesDeleted { get; }

        ICadFace FindFaceByPid(int facePid);

        EdgeCurve FindEdgeByPid(int edgePid);

        IEnumerable<ICadFace> GetFaces();

        IEnumerable<ICadFace> GetBodyFaces();

        PartMesh GetMesh();

        ICadSharableMeshData GetSharableMesh();

        ICadSharableMeshData FindMesh(int inputSlot);

        string GetProcessKey(int slotIndex);

        bool HasExistingMeshWithSameProcessKey(int slotIndex, string processKey);

        ICadSharableMeshData SetMesh(string processKey, PartMesh mesh, MeshControls meshControls, uint timeStamp, bool isDoubleSided, int sourceBrepVariantKey);

        ICadSharableMeshData SetMesh(string processKey, PartMesh mesh, MeshControls meshControls, uint timeStamp, bool isDoubleSided, int sourceBrepVariantKey, int meshIndex);

        void ReplacePartMesh(PartMesh partMesh);

        void DecrementMeshRefCount(int variantKey);

        void RevertTessellation(int sourceVariantKey, int targetVariantKey);

        void RevertToOriginalMesh(int activeVariantKey);

        int CountUserDefinedPolygons();

        void ResolveOccurrencesSharables();

        void ExcuseFingerprintModification();

        ICadPart ShallowCopy(ICadDocument ownerDocument);

        ICadPart DeepCopy(ICadDocument ownerDocument, bool keepOriginalId, string newName, string newPublishedName, int newActionId, bool keepOriginalSupplementalGeometryIds, bool copyAll);
    }
}
