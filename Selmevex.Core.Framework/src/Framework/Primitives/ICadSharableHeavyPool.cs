/*
 * Defines a part's pool of heavy geometry as two keyed collections: brep entries addressed by slot
 * index and mesh entries addressed by mesh index. Each index can be listed on its own, and an
 * entry can be looked up by process key or by owner id. Add methods come in pairs that take either
 * a part or a part id.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;

namespace Selmevex.Core.Framework.Primitives
{
    /// <summary>
    /// A part's store of heavy geometry: brep data per variant slot and mesh data per mesh index,
    /// each possibly shared with other parts and found by owner or by process key.
    /// </summary>
    public interface ICadSharableHeavyPool
    {
        /// <summary>
        /// Takes the part that is to own the copy.
        /// </summary>
        ICadSharableHeavyPool Copy(ICadPart newOwnerPart);

        ICadSharableBrepData AddBrepData(ICadPart part, int targetSlotIndex, string processKey, byte[] brepData, int dataSize);

        ICadSharableBrepData AddBrepData(int partId, int slotIndex, string processKey, byte[] brepData, int dataSize);

        ICadSharableBrepData FindSharableBrepByProcessKey(int targetSlotIndex, string processKey);

        ICadSharableBrepData FindSharableBrepByOwnerId(int targetSlotIndex, int ownerId);

        int GetBrepTotal();

        int GetMeshTotal();

        int GetNumberOfMeshesByOwner(int ownerId);

        /// <summary>
        /// Besides the mesh, an entry records its mesh controls, a time stamp, whether it is
        /// double-sided, and the key of the brep variant it came from.
        /// </summary>
        ICadSharableMeshData AddMeshData(ICadPart part, int meshIndex, string processKey, PartMesh mesh,
            MeshControls meshControls, uint timeStamp, bool isDoubleSided, int sourceBrepVariantKey);

        ICadSharableMeshData AddMeshData(int ownerPartId, int meshIndex, string processKey, PartMesh mesh,
            MeshControls meshControls, uint timeStamp, bool isDoubleSided, int sourceBrepVariantKey);

        ICadSharableMeshData FindSharableMeshByOwnerId(int meshIndex, int ownerId);

        /// <summary>
        /// Unlike FindSharableMeshByOwnerId, this takes no mesh index.
        /// </summary>
        ICadSharableMeshData FindLatestSharableMeshByOwnerId(int ownerId);

        ICadSharableHeavyList<ICadSharableBrepData> GetSharableBreps(int slotIndex);

        ICadSharableHeavyList<ICadSharableMeshData> GetSharableMeshes(int meshIndex);

        int GetNumberOfMeshIndices();

        void Clear();

        void ResolveOccurrencesSharables(ICadDocument ownerDoc);
    }
}
