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
        IEnumerable<ICadComponentOccurrence> PartOccurrences { get; }

        BBox BBox { get; set; }

        Color4f DefaultColor { get; set; }

        /// <summary>
        /// The colour most of the part's latest mesh shows.
        /// </summary>
        Color4f DominantColor { get; }

        /// <summary>
        /// Recomputes the signatures that tell whether two parts look alike.
        /// </summary>
        void BuildVizSignatures();

        IEnumerable<ICadBody> Bodies { get; }

        int BodiesCount { get; }

        IEnumerable<ICadModifiableBody> ModifiableBodies { get; }

        bool AreAllOccurrencesDeleted { get; }

        ICadFace FindFaceByPid(int facePid);

        EdgeCurve FindEdgeByPid(int edgePid);

        IEnumerable<ICadFace> GetFaces();

        IEnumerable<ICadFace> GetBodyFaces();

        PartMesh GetMesh();
        /// <summary>
        /// The face's own colour, else the part's default colour.
        /// </summary>
        Color4f GetFaceColor(TriStripFace face);
        /// <summary>
        /// True when the faces of the mesh show more than one colour.
        /// </summary>
        bool HasMultipleColors { get; }
        /// <summary>
        /// Merges the meshes of the part's bodies into the part's own mesh.
        /// </summary>
        void CollapseBodiesToPart();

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
    

        /// <summary>Number of faces of the current mesh.</summary>
        int CurrentFaceCount { get; }

        void SetMeshControls(Primitives.Mesh.MeshControls meshSettings);

        /// <summary>Stores exact (brep) data for the part.</summary>
        ICadSharableBrepData SetBrepData(byte[] brepData, int dataSize, string processKey);

        void GetBrepData(out byte[] brepData, out int dataSize);

        ICadSharableBrepData GetBrep();

        ICadBody AddNamedBody(Primitives.Mesh.PartMesh bodyMesh, string bodyName);

        void BuildPartSignatureFromBodies();

        void BuildVizSignaturesLeaveFacePids();

        /// <summary>Marks a part whose geometry could not be read.</summary>
        void QuarantineDudPart();

        /// <summary>
        /// Adds a named body whose face ids are kept as they are in the mesh.
        /// </summary>
        ICadBody AddNamedBodyWithoutFacePidOffsets(PartMesh bodyMesh, string bodyName);

        /// <summary>
        /// The body with this source name; null when there is none.
        /// </summary>
        ICadBody BodyByName(string sourceName);

        bool HasGeometry { get; set; }

        int ModifiableBodiesCount { get; }

        int PartOccurrenceCount { get; }

        void DecrementBrepRefCount(int variantKey);

        /// <summary>A kernel part made from the part's B-rep of the variant, or null.</summary>
        Kernel.IKernelPart NewSourceBrep(int slotIndex, Kernel.ICadKernel cadKernel);

        ICadFace FindBrepFaceByPid(int facePid);
    }
}
