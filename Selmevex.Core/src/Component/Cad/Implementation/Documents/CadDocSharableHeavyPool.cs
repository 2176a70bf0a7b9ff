/*
 * Stores a part's shared heavy geometry as two slot-indexed lists of lists: B-rep data per variant
 * slot and mesh data per mesh index. Add and Get calls grow a list on demand through the Pad
 * helpers, which leave skipped slots null and raise the owner part's NumberOfVariants. Find calls
 * never grow anything and return null for missing slots. Copy rebuilds a new pool for another part
 * from the entries this part owns. Clear and ResolveOccurrencesSharables walk every non-null slot
 * of both lists.
 */
using System.Collections.Generic;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;
using System;
using System.Linq;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public class CadDocSharableHeavyPool : ICadSharableHeavyPool
    {
        #region Constructors

        /// <summary>
        /// The pool starts with one empty mesh list at index 0 and no B-rep slots, so mesh index 0
        /// is valid before any mesh is added.
        /// </summary>
        public CadDocSharableHeavyPool(ICadPart ownerPart)
        {
            this.ownerPart = ownerPart;

            // Add first mesh list
            meshLists.Add(new CadDocSharableDataList<ICadSharableMeshData>());
        }

        #endregion
        #region Public Methods
        /// <summary>
        /// Works in two phases: it first gathers this owner's entry from each slot, then adds
        /// copies to a fresh pool at the same slot indices. Only the entry whose owner id matches
        /// this part is taken from each slot; entries of other owners are left behind.
        /// </summary>
        public ICadSharableHeavyPool Copy(ICadPart newOwnerPart)
        {
            CadDocSharableHeavyPool heavyPoolCopy = new CadDocSharableHeavyPool(newOwnerPart);
            
            // Gather up all the wire brep data
            var wireBrepsToCopy = new Dictionary<ICadSharableBrepData, byte[]>();
            // Records which slot each B-rep came from, so the copy is placed at the same variant
            // slot.
            var wireBrepSourceBrepVariantKeys = new Dictionary<ICadSharableBrepData, int>();
            for (int i = 0; i < this.brepMatrix.Count; i++)
            {
                var brepList = this.brepMatrix[i];
                if (brepList != null)
                {
                    // Each slot yields at most one entry for this owner, the one the list's
                    // owner-id lookup returns.
                    var wire = brepList.FindSharableHeavyByOwnerId(this.ownerPart.Id);

                    if (wire != null)
                    {
                        int unused;
                        byte[] wireBrep;
                        wire.GetBrepData(out wireBrep, out unused);
                        wireBrepsToCopy.Add(wire, wireBrep);
                        wireBrepSourceBrepVariantKeys.Add(wire, i);
                    }
                }
            }


            // Gather up all the mesh data
            var meshesToCopy = new Dictionary<ICadSharableMeshData, IPartMesh>();
            var meshSourceMeshIndices = new Dictionary<ICadSharableMeshData, int>();
            for (int i = 0; i < this.meshLists.Count; i++)
            {
                var meshList = this.meshLists[i];
                if (this.meshLists[i] != null)
                {
                    var mesh = meshList.FindSharableHeavyByOwnerId(this.ownerPart.Id);

                    if (mesh != null)
                    {
                        // The mesh is duplicated with its own Copy, so the new pool does not hold
                        // the source mesh object.
                        var meshCopy = mesh.GetMesh().Copy();

                        meshesToCopy.Add(mesh, meshCopy);
                        meshSourceMeshIndices.Add(mesh, i);
                    }
                }
            }
            foreach(var wireSourceSharable in wireBrepsToCopy.Keys)
            {
                var wireBrep = wireBrepsToCopy[wireSourceSharable];
                // Adding through the new pool pads its slots and raises
                // newOwnerPart.NumberOfVariants to cover each copied slot index.
                var wireCopy = heavyPoolCopy.AddBrepData(newOwnerPart, wireBrepSourceBrepVariantKeys[wireSourceSharable], wireSourceSharable.ProcessKey, wireBrep, wireBrep.Length);

                // We should clear only the faces because we are going to add the faces later
                wireCopy.ClearFaces();
                foreach(var face in wireSourceSharable.GetFaces())
                {
                    BrepFaceData faceData = new BrepFaceData(face.FacePid, new CadGeometricSignature(face.GeometricSignature), face.HasColorAttribute, face.Color);
                    wireCopy.SetFaceData(faceData, newOwnerPart);
                }
            }

            foreach (var meshSourceSharable in meshesToCopy.Keys)
            {
                var mesh = meshesToCopy[meshSourceSharable];
                // Keeps the source mesh index, process key, controls, time stamp, double-sidedness
                // and source B-rep variant key, so only the owner and the mesh object differ from
                // the source.
                var meshCopy = heavyPoolCopy.AddMeshData(newOwnerPart, meshSourceMeshIndices[meshSourceSharable], meshSourceSharable.ProcessKey, mesh, meshSourceSharable.GetMeshControls(), meshSourceSharable.TimeStamp, meshSourceSharable.IsDoubleSided, meshSourceSharable.SourceBrepVariantKey);
                meshCopy.IsVizOnlyPart = meshSourceSharable.IsVizOnlyPart;
                // Viz-only face data is filled in only after the flag is set and only for viz-only
                // meshes.
                if (meshCopy.IsVizOnlyPart)
                    meshCopy.PopulateVizFaceData(newOwnerPart);
            }

            return heavyPoolCopy;
        }
        /// <summary>
        /// Pads the slots first, so any index from 0 to 100 is valid here, and then appends to that
        /// slot's list. This overload takes the owning part object.
        /// </summary>
        public ICadSharableBrepData AddBrepData(ICadPart part, int targetSlotIndex, string processKey, byte[] brepData, int dataSize)
        {
            PadBrepSlotsAsNecessary(targetSlotIndex);
            var brepList = brepMatrix[targetSlotIndex];

            var brep = new CadDocSharableBrepData(brepList, part, processKey, brepData, dataSize);
            brepList.Add(brep);
            return brep;
        }
        /// <summary>
        /// This overload takes only an owner part id and gets the new entry's id from this pool's
        /// owner document through AllocateNewId.
        /// </summary>
        public ICadSharableBrepData AddBrepData(int partId, int slotIndex, string processKey, byte[] brepData, int dataSize)
        {
            PadBrepSlotsAsNecessary(slotIndex);
            var brepList = this.brepMatrix[slotIndex];
            var brep = new CadDocSharableBrepData(this.ownerPart.OwnerCadDoc.AllocateNewId(), brepList, partId, processKey, brepData, dataSize);
            brepList.Add(brep);
            return brep;
        }
        /// <summary>
        /// Unlike GetSharableBreps, this does not pad: a slot index past the end or a null slot
        /// gives null and leaves the pool unchanged.
        /// </summary>
        public ICadSharableBrepData FindSharableBrepByProcessKey(int targetSlotIndex, string processKey)
        {
            if (brepMatrix.Count <= targetSlotIndex || brepMatrix[targetSlotIndex] == null)
                return null;

            return brepMatrix[targetSlotIndex].FindSharableHeavyByProcessKey(processKey);
        }
        public ICadSharableBrepData FindSharableBrepByOwnerId(int targetSlotIndex, int ownerId)
        {
            if (brepMatrix.Count <= targetSlotIndex || brepMatrix[targetSlotIndex] == null)
                return null;
            return brepMatrix[targetSlotIndex].FindSharableHeavyByOwnerId(ownerId);
        }

        /// <summary>
        /// Grows brepMatrix with nulls up to targetIndex and creates a list only at targetIndex.
        /// Example: with Count 1 and targetIndex 3, slots 1 to 3 are added as null, slot 3 gets a
        /// new list, and NumberOfVariants becomes at least 4. Indices above 100 throw. A negative
        /// index adds nothing, and the indexer then throws ArgumentOutOfRangeException.
        /// </summary>
        private void PadBrepSlotsAsNecessary(int targetIndex)
        {
            if (targetIndex > 100)
                throw new Exception("Debug: not that many slots");

            for (int i = brepMatrix.Count; i <= targetIndex; i++)
                brepMatrix.Add(null);
            if (brepMatrix[targetIndex] == null)
                brepMatrix[targetIndex] = new CadDocSharableDataList<ICadSharableBrepData>();

            // The B-rep and mesh padding both raise the same NumberOfVariants on the owner part,
            // so it ends up covering the larger of the two lists.
            if (ownerPart.NumberOfVariants <= targetIndex)
                ownerPart.NumberOfVariants = targetIndex + 1;
        }

        /// <summary>
        /// Same growth rule as the B-rep padding, applied to meshLists, with the same upper limit
        /// of 100.
        /// </summary>
        private void PadMeshListAsNecessary(int meshIndex)
        {
            if (meshIndex > 100)
                throw new Exception("Debug: not that many indices");

            for (int i = meshLists.Count; i <= meshIndex; i++)
                meshLists.Add(null);
            if (meshLists[meshIndex] == null)
                meshLists[meshIndex] = new CadDocSharableDataList<ICadSharableMeshData>();

            if (ownerPart.NumberOfVariants <= meshIndex)
                ownerPart.NumberOfVariants = meshIndex + 1;
        }

        /// <summary>
        /// Counts entries across all owners, skipping null slots.
        /// </summary>
        public int GetBrepTotal()
        {
            return brepMatrix.Where(brepList => brepList != null).Sum(brepList => brepList.DataListCount);
        }

        public int GetMeshTotal()
        {
            return meshLists.Where(meshList => meshList != null).Sum(meshList => meshList.DataListCount);
        }

        /// <summary>
        /// Counts slots, not entries: each mesh index that holds an entry for ownerId adds one.
        /// </summary>
        public int GetNumberOfMeshesByOwner(int ownerId)
        {
            return meshLists.Count(meshList => meshList != null && meshList.FindSharableHeavyByOwnerId(ownerId) != null);
        }

        /// <summary>
        /// Mesh counterpart of AddBrepData, taking the owning part object. It pads meshLists before
        /// appending to the list at meshIndex.
        /// </summary>
        public ICadSharableMeshData AddMeshData(ICadPart part, int meshIndex, string processKey, IPartMesh mesh, MeshControls meshControls, uint timeStamp, bool isDoubleSided, int sourceBrepVariantKey)
        {
            PadMeshListAsNecessary(meshIndex);
            var meshList = meshLists[meshIndex];
            var meshData = new CadDocSharableMeshData(meshList, part, processKey, mesh, meshControls, timeStamp, isDoubleSided, sourceBrepVariantKey);
            meshList.Add(meshData);
            return meshData;
        }
        /// <summary>
        /// This overload takes an owner id and allocates the entry id from the owner document, as
        /// the matching AddBrepData overload does.
        /// </summary>
        public ICadSharableMeshData AddMeshData(int ownerPartId, int meshIndex, string processKey, IPartMesh mesh, MeshControls meshControls, uint timeStamp, bool isDoubleSided, int sourceBrepVariantKey)
        {
            PadMeshListAsNecessary(meshIndex);
            var meshList = meshLists[meshIndex];
            var meshData = new CadDocSharableMeshData(this.ownerPart.OwnerCadDoc.AllocateNewId(), meshList, ownerPartId, processKey, mesh, meshControls, timeStamp, isDoubleSided, sourceBrepVariantKey);
            meshList.Add(meshData);
            return meshData;
        }

        public ICadSharableMeshData FindSharableMeshByOwnerId(int meshIndex, int ownerId)
        {
            if (meshLists.Count <= meshIndex || meshLists[meshIndex] == null)
                return null;
            return meshLists[meshIndex].FindSharableHeavyByOwnerId(ownerId);
        }
        /// <summary>
        /// Scans from the highest mesh index down, so the entry for ownerId at the largest index
        /// wins. Returns null if no slot holds one.
        /// </summary>
        public ICadSharableMeshData FindLatestSharableMeshByOwnerId(int ownerId)
        {
            for (int i = (meshLists.Count - 1); i >= 0; i--)
            {
                if (meshLists[i] != null)
                {
                    ICadSharableMeshData sharableMeshData = meshLists[i].FindSharableHeavyByOwnerId(ownerId);
                    if (sharableMeshData != null)
                        return sharableMeshData;
                }
            }
            return null;
        }

        /// <summary>
        /// Always pads, so it never returns null for indices 0 to 100, but it can grow the list and
        /// NumberOfVariants as a side effect.
        /// </summary>
        public ICadSharableHeavyList<ICadSharableBrepData> GetSharableBreps(int slotIndex)
        {
            PadBrepSlotsAsNecessary(slotIndex);
            return brepMatrix[slotIndex];
        }
        public ICadSharableHeavyList<ICadSharableMeshData> GetSharableMeshes(int meshIndex)
        {
            PadMeshListAsNecessary(meshIndex);
            return meshLists[meshIndex];
        }

        /// <summary>
        /// The count includes null slots left by padding.
        /// </summary>
        public int GetNumberOfMeshIndices()
        {
            return meshLists.Count;
        }

        /// <summary>
        /// Releases this part's reference on every entry before emptying both lists. Afterwards
        /// meshLists has no index-0 list, unlike after construction.
        /// </summary>
        public void Clear()
        {
            foreach (var brepList in brepMatrix)
            {
                if (brepList != null)
                {
                    // The loop walks a copy of DataList, so enumeration stays valid if
                    // DecrementRefCount changes the list.
                    foreach (var brepData in new List<ICadSharableHeavyData>(brepList.DataList))
                    {
                        brepData.DecrementRefCount(ownerPart);
                    }
                }
            }

            foreach (var meshList in new List<CadDocSharableDataList<ICadSharableMeshData>>(meshLists))
            {
                if (meshList != null)
                {
                    foreach (var meshData in new List<ICadSharableHeavyData>(meshList.DataList))
                    {
                        meshData.DecrementRefCount(ownerPart);
                    }
                }
            }

            brepMatrix.Clear();
            meshLists.Clear();
        }

        public void ResolveOccurrencesSharables(ICadDocument ownerDoc)
        {
            foreach (var brepList in brepMatrix)
            {
                if (brepList != null)
                {
                    foreach (ICadSharableBrepData heavyData in brepList.DataList)
                    {
                        heavyData.ResolveBreadcrumbs(ownerDoc);
                    }
                }
            }
            
            foreach (var meshList in meshLists)
            {
                if (meshList != null)
                {
                    foreach (ICadSharableMeshData heavyData in meshList.DataList)
                    {
                        heavyData.ResolveBreadcrumbs(ownerDoc);
                    }
                }
            }
        }
        #endregion
        #region Private Members

        /// <summary>
        /// The part whose id marks "own" entries in Copy, whose document allocates ids, and whose
        /// NumberOfVariants the padding raises.
        /// </summary>
        private readonly ICadPart ownerPart = null;
        /// <summary>
        /// Indexed by variant slot; slots may be null where padding skipped over them.
        /// </summary>
        private readonly List<CadDocSharableDataList<ICadSharableBrepData>> brepMatrix = new List<CadDocSharableDataList<ICadSharableBrepData>>();
        /// <summary>
        /// Indexed by mesh index; null slots work the same way as in brepMatrix.
        /// </summary>
        private readonly List<CadDocSharableDataList<ICadSharableMeshData>> meshLists = new List<CadDocSharableDataList<ICadSharableMeshData>>();
        #endregion
    }
}
