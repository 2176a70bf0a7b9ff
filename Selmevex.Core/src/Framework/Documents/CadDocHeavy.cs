using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Documents;
using Selmevex.Core.Component.Caching.Interfaces.Manager;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
// ReSharper disable RedundantCast

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Utility structure to collect data to recreate or transport a face
    /// </summary>
    public struct BrepFaceData
    {
        /// <summary>
        /// The signature is copied, so later changes to the source signature do not reach this face
        /// data.
        /// </summary>
        public BrepFaceData(
            int facePid,
            ICadGeometricSignature signature,
            bool hasColorAttribute,
            CadColor color)
        {
            FacePid = facePid;
            Color = color;
            HasColorAttribute = hasColorAttribute;
            Signature = new CadGeometricSignature(signature);
        }

        public readonly CadGeometricSignature Signature;

        public readonly int FacePid;

        public readonly CadColor Color;

        public readonly bool HasColorAttribute;
    }

    /// <summary>
    /// The physical mesh data for a part.
    /// This gets serialized as a node on a part.
    /// </summary>
    [Serializable]
    public class CadDocSharableHeavyPool : ICadSharableHeavyPool
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ownerPart">Owning part.</param>
        public CadDocSharableHeavyPool(ICadPart ownerPart)
        {
            // The pool always starts with one empty mesh list at index 0, even before any mesh is
            // added.
            this.ownerPart = ownerPart;

            // The first mesh is the 'original' one.
            meshLists.Add(new CadDocSharableDataList<ICadSharableMeshData>());
        }

        #endregion

        #region Public methods

        /// <summary>
        /// This function copies this pool, and returns
        /// the copied pool.
        /// </summary>
        /// <param name="newOwnerPart">Owner part.</param>
        public ICadSharableHeavyPool Copy(ICadPart newOwnerPart)
        {
            // The new pool starts with its own empty mesh list at index 0, which keeps the same
            // index layout as this pool.
            var newPool = new CadDocSharableHeavyPool(newOwnerPart);

            // Collect the old brep list to be copied.
            var oldBreps = new Dictionary<ICadSharableBrepData, byte[]>();
            var oldBrepListIndices = new Dictionary<ICadSharableBrepData, int>();
            // Only the entry owned by this pool's part is copied from each slot; entries shared
            // from other owners are left out. Each entry's slot index is kept so the copy goes
            // back to the same slot.
            for (int i = 0; i < brepMatrix.Count; i++)
            {
                var brepList = brepMatrix[i];
                if (brepList == null)
                    continue;
                var origSharableBrep = brepList.FindSharableHeavyByOwnerId(ownerPart.Id);
                if (origSharableBrep == null)
                    continue;
                // The brep bytes are read now, from the cache or from the stored blob, before new
                // entries are created under the new owner.
                origSharableBrep.GetBrepData(out var brepData, out var brepDataSize);
                oldBreps.Add(origSharableBrep, brepData);
                oldBrepListIndices.Add(origSharableBrep, i);
            }

            // Collect the old mesh list to be copied.
            var oldMeshes = new Dictionary<ICadSharableMeshData, PartMesh>();
            var oldMeshListIndices = new Dictionary<ICadSharableMeshData, int>();
            for (int i = 0; i < meshLists.Count; i++)
            {
                var meshList = meshLists[i];
                // Empty mesh indices are skipped, and their positions are kept through the
                // recorded index.
                if (meshLists[i] == null)
                    continue;

                var origSharableMesh = meshList.FindSharableHeavyByOwnerId(ownerPart.Id);
                if (origSharableMesh == null)
                    continue;

                // The mesh is deep-copied so the new pool does not share the geometry object with
                // the old one.
                oldMeshes.Add(origSharableMesh, origSharableMesh.GetMesh().Copy());
                oldMeshListIndices.Add(origSharableMesh, i);
            }

            // Copy and collect all the breps.
            foreach (var brepSharable in oldBreps.Keys)
            {
                var brepData = oldBreps[brepSharable];
                // Adding brep data stores the bytes under the same process key for the new owner,
                // and in cache mode that is the new part's cache document.
                var state = newPool.AddBrepData(newOwnerPart, oldBrepListIndices[brepSharable],
                    brepSharable.ProcessKey, brepData, brepData == null ? 0 : brepData.Length);
                // Faces are rebuilt from the old entry's faces, bound to the new owner part.
                state.ClearFaces();

                var brepFaces = brepSharable.GetFaces();
                foreach (var face in brepFaces)
                {
                    var faceData = new BrepFaceData(face.FacePid, new CadGeometricSignature(face.GeometricSignature),
                        face.HasColorAttribute, face.Color);
                    state.SetFaceData(faceData, newOwnerPart);
                }
            }

            // Copy and collect all the meshes.
            foreach (var meshSharable in oldMeshes.Keys)
            {
                var mesh = oldMeshes[meshSharable];
                var newMesh = newPool.AddMeshData(newOwnerPart, oldMeshListIndices[meshSharable],
                    meshSharable.ProcessKey, mesh, meshSharable.GetMeshControls(), meshSharable.TimeStamp,
                    meshSharable.IsDoubleSided, meshSharable.SourceBrepVariantKey);
                // Visual face data is built only after all breps are added, because it may depend
                // on the copied faces.
                newMesh.PopulateVizFaceData(newOwnerPart);
            }

            return newPool;
        }

        /// <summary>
        /// This method adds new brep data to the part.
        /// </summary>
        /// <param name="part">Owner.</param>
        /// <param name="targetSlotIndex">Target slot.</param>
        /// <param name="processKey">Name of the tessellatig process used to create the brep.</param>
        /// <param name="brepData">Brep byte data.</param>
        /// <param name="dataSize">Brep data length.</param>
        public ICadSharableBrepData AddBrepData(
            ICadPart part,
            int targetSlotIndex,
            string processKey,
            byte[] brepData,
            int dataSize)
        {
            // Padding makes sure the slot exists and is not null before the new entry is added to
            // it.
            PadBrepSlotsAsNecessary(targetSlotIndex);
            CadDocSharableDataList<ICadSharableBrepData> brepSlot;
            brepSlot = brepMatrix[targetSlotIndex];
            var newBrep = new CadDocSharableBrepData(brepSlot, part, processKey, brepData, dataSize);
            brepSlot.Add(newBrep);
            return newBrep;
        }

        /// <summary>
        /// This method adds new brep data to the part.
        /// </summary>
        /// <param name="partId">Owner ID.</param>
        /// <param name="slotIndex">Target slot.</param>
        /// <param name="processKey">Process key.</param>
        /// <param name="brepData">Brep data.</param>
        /// <param name="dataSize">Brep data length.</param>
        public ICadSharableBrepData AddBrepData(
            int partId,
            int slotIndex,
            string processKey,
            byte[] brepData,
            int dataSize)
        {
            PadBrepSlotsAsNecessary(slotIndex);
            CadDocSharableDataList<ICadSharableBrepData> brepSlot;
            brepSlot = brepMatrix[slotIndex];

            // This overload gets only an id, so the document id is allocated through this pool's
            // owner part.
            int id = ownerPart.OwnerCadDoc.AllocateNewId();
            var newBrep = new CadDocSharableBrepData(id, brepSlot, partId, processKey, brepData, dataSize);
            brepSlot.Add(newBrep);
            return newBrep;
        }

        /// <summary>
        /// This function attempts to find the appropriate brep data
        /// using the process key.
        /// </summary>
        /// <param name="targetSlotIndex">Options slot to hold the data.</param>
        /// <param name="processKey">Process key to locate the brep.</param>
        public ICadSharableBrepData FindSharableBrepByProcessKey(int targetSlotIndex, string processKey)
        {
            // An index past the end or an empty slot gives null, and this lookup never pads the
            // list.
            if ((brepMatrix.Count <= targetSlotIndex) || (brepMatrix[targetSlotIndex] == null))
            {
                return null;
            }

            return brepMatrix[targetSlotIndex].FindSharableHeavyByProcessKey(processKey);
        }

        /// <summary>
        /// This function attempts to find the appropriate brep data
        /// using the owner ID.
        /// </summary>
        /// <param name="targetSlotIndex">Options slot to hold the data.</param>
        /// <param name="ownerId">Owner ID.</param>
        public ICadSharableBrepData FindSharableBrepByOwnerId(int targetSlotIndex, int ownerId)
        {
            if ((brepMatrix.Count <= targetSlotIndex) || (brepMatrix[targetSlotIndex] == null))
            {
                return null;
            }

            return brepMatrix[targetSlotIndex].FindSharableHeavyByOwnerId(ownerId);
        }

        /// <summary>
        /// This method pads the brep list up to the target index.
        /// </summary>
        /// <param name="targetIndex">Greatest index allowed.</param>
        private void PadBrepSlotsAsNecessary(int targetIndex)
        {
            // Slot indices above 100 throw; indices 0 to 100 are allowed.
            if (targetIndex > 100)
            {
                throw new Exception("Debug: not that many slots");
            }

            // For example, with a count of 2 and a target of 4, nulls are added at 2, 3 and 4, and
            // then slot 4 gets a new list.
            for (int index = brepMatrix.Count; index <= targetIndex; index++)
            {
                brepMatrix.Add(null);
            }

            if (brepMatrix[targetIndex] == null)
            {
                brepMatrix[targetIndex] = new CadDocSharableDataList<ICadSharableBrepData>();
            }

            // The part's variant count is raised to cover the slot; for example, slot 4 needs at
            // least 5 variants.
            if (ownerPart.NumberOfVariants <= targetIndex)
            {
                ownerPart.NumberOfVariants = targetIndex + 1;
            }
        }

        /// <summary>
        /// This method pads the mesh list up to the target index.
        /// </summary>
        /// <param name="meshIndex">Target index.</param>
        private void PadMeshListAsNecessary(int meshIndex)
        {
            // Mesh indices above 100 throw, as for brep slots.
            if (meshIndex > 100)
            {
                throw new Exception("Debug: not that many indices");
            }

            for (int index = meshLists.Count; index <= meshIndex; index++)
            {
                meshLists.Add(null);
            }

            if (meshLists[meshIndex] == null)
            {
                meshLists[meshIndex] = new CadDocSharableDataList<ICadSharableMeshData>();
            }

            if (ownerPart.NumberOfVariants <= meshIndex)
            {
                ownerPart.NumberOfVariants = meshIndex + 1;
            }
        }

        public int GetBrepTotal()
        {
            return brepMatrix.Where((brepList) => brepList != null).Sum((brepList) => brepList.DataListCount);
        }

        public int GetMeshTotal()
        {
            return meshLists.Where((meshList) => meshList != null).Sum((meshList) => meshList.DataListCount);
        }

        public int GetNumberOfMeshesByOwner(int ownerId)
        {
            // Counts the mesh indices that hold an entry for this owner, not the total number of
            // entries.
            return meshLists.Count(meshList => meshList != null && meshList.FindSharableHeavyByOwnerId(ownerId) != null);
        }

        /// <summary>
        /// This method adds new mesh data to the part.
        /// </summary>
        /// <param name="meshIndex">Target index.</param>
        /// <param name="mesh">The mesh needed for meshing.</param>
        public ICadSharableMeshData AddMeshData(
            ICadPart part,
            int meshIndex,
            string processKey,
            PartMesh mesh,
            MeshControls meshControls,
            UInt32 timeStamp,
            bool isDoubleSided,
            int sourceBrepVariantKey)
        {
            PadMeshListAsNecessary(meshIndex);
            CadDocSharableDataList<ICadSharableMeshData> meshActions = meshLists[meshIndex];
            var newMesh = new CadDocSharableMeshData(meshActions, part, processKey, mesh, meshControls,
                                                     timeStamp, isDoubleSided, sourceBrepVariantKey);
            meshActions.Add(newMesh);
            return newMesh;
        }

        /// <summary>
        /// This method adds new mesh data to the part.
        /// </summary>
        /// <param name="ownerPartId">Owner part ID.</param>
        /// <param name="meshIndex">Target index.</param>
        /// <param name="mesh">The mesh needed for meshing.</param>
        public ICadSharableMeshData AddMeshData(
            int ownerPartId,
            int meshIndex,
            string processKey,
            PartMesh mesh,
            MeshControls meshControls,
            UInt32 timeStamp,
            bool isDoubleSided,
            int sourceBrepVariantKey)
        {
            PadMeshListAsNecessary(meshIndex);
            CadDocSharableDataList<ICadSharableMeshData> meshActions = meshLists[meshIndex];

            // The id is allocated through this pool's owner part; the new mesh is counted against
            // the part id that was passed in.
            int id = ownerPart.OwnerCadDoc.AllocateNewId();
            var newMesh = new CadDocSharableMeshData(id, meshActions, ownerPartId, processKey, mesh, meshControls,
                                                     timeStamp, isDoubleSided, sourceBrepVariantKey);
            meshActions.Add(newMesh);
            return newMesh;
        }

        /// <summary>
        /// This function attempts to find the appropriate mesh data
        /// in the meshLists.  The Partial Read is used to filter
        /// meshes by type.  If no mesh is found, then null is returned
        /// to the client.
        /// </summary>
        /// <param name="meshIndex">Index in meshLists.</param>
        /// <param name="ownerId">Owner ID to restrict by.</param>
        public ICadSharableMeshData FindSharableMeshByOwnerId(int meshIndex, int ownerId)
        {
            if ((meshLists.Count <= meshIndex) || (meshLists[meshIndex] == null))
            {
                return null;
            }

            return meshLists[meshIndex].FindSharableHeavyByOwnerId(ownerId);
        }

        /// <summary>
        /// This function attempts to find the appropriate mesh data
        /// in the meshLists.  The Partial Read is used to filter
        /// breps.  If no data is found, then null is returned
        /// to the client.
        /// </summary>
        /// <param name="ownerId">Owner ID to restrict by.</param>
        public ICadSharableMeshData FindLatestSharableMeshByOwnerId(int ownerId)
        {
            // Searches from the highest index down, so the most recent variant holding this
            // owner's mesh wins.
            for (int mesh = meshLists.Count - 1; mesh >= 0; mesh--)
            {
                if (meshLists[mesh] != null)
                {
                    var retVal = meshLists[mesh].FindSharableHeavyByOwnerId(ownerId);
                    if (retVal != null)
                        return retVal;
                }
            }

            return null;
        }

        /// <summary>
        /// This function returns the brep data.
        /// </summary>
        /// <param name="slotIndex">Options index to hold the data.</param>
        public ICadSharableHeavyList<ICadSharableBrepData> GetSharableBreps(int slotIndex)
        {
            // Reading pads the list, so asking for a new slot creates it and may raise the part's
            // variant count.
            PadBrepSlotsAsNecessary(slotIndex);
            return brepMatrix[slotIndex];
        }

        /// <summary>
        /// This function returns the mesh data.
        /// </summary>
        /// <param name="meshIndex">Target index.</param>
        public ICadSharableHeavyList<ICadSharableMeshData> GetSharableMeshes(int meshIndex)
        {
            PadMeshListAsNecessary(meshIndex);
            return meshLists[meshIndex];
        }

        /// <summary>
        /// This function returns the number of mesh data indices
        /// in the meshLists.
        /// </summary>
        public int GetNumberOfMeshIndices()
        {
            // Null placeholders from padding are counted as indices too.
            return meshLists.Count;
        }

        public void Clear()
        {
            foreach (CadDocSharableDataList<ICadSharableBrepData> bList in brepMatrix)
            {
                if (bList == null)
                    continue;
                // The entries are copied into a new list before being released, because a
                // reference-count drop may change the list while it is being walked.
                var dList = new List<ICadSharableHeavyData>(bList.DataList);
                foreach (var shar in dList)
                {
                    shar.DecrementRefCount(ownerPart);
                }
            }
            // The outer mesh list is copied before the loop so that changes during release do not
            // break the enumeration.
            foreach (CadDocSharableDataList<ICadSharableMeshData> mList in new List<CadDocSharableDataList<ICadSharableMeshData>>(meshLists))
            {
                if (mList == null)
                    continue;
                var dList = new List<ICadSharableHeavyData>(mList.DataList);
                foreach (var shar in dList)
                {
                    shar.DecrementRefCount(ownerPart);
                }
            }
            // The lists are emptied only after every entry has been released for this owner. Index
            // 0 is not put back here, which the constructor normally guarantees.
            brepMatrix.Clear();
            meshLists.Clear();
        }

        /// <summary>
        /// This is a temp function to resolve the breadcrumbs during audit
        /// </summary>
        /// <param name="ownerDoc"></param>
        public void ResolveOccurrencesSharables(ICadDocument ownerDoc)
        {
            foreach (CadDocSharableDataList<ICadSharableBrepData> bList in brepMatrix)
            {
                if (bList == null)
                    continue;
                foreach (ICadSharableBrepData brep in bList.DataList)
                {
                    brep.ResolveBreadcrumbs(ownerDoc);
                }
            }
            foreach (CadDocSharableDataList<ICadSharableMeshData> mList in meshLists)
            {
                if (mList == null)
                    continue;
                foreach (ICadSharableMeshData mesh in mList.DataList)
                {
                    mesh.ResolveBreadcrumbs(ownerDoc);
                }
            }
        }

        #endregion

        #region Members

        // Owning part.
        private readonly ICadPart ownerPart;

        // Brep lists by slot.
        private readonly List<CadDocSharableDataList<ICadSharableBrepData>> brepMatrix = new List<CadDocSharableDataList<ICadSharableBrepData>>();

        // Mesh lists by index.
        private readonly List<CadDocSharableDataList<ICadSharableMeshData>> meshLists = new List<CadDocSharableDataList<ICadSharableMeshData>>();

        #endregion
    }

    /// <summary>
    /// The physical brep data for a part.
    /// </summary>
    [Serializable]
    public class CadDocSharableBrepData : CadDocSharableHeavyData<ICadSharableBrepData>, ICadSharableBrepData
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ownedBrepList">Owner brep list.</param>
        /// <param name="ownerPart">Owner part.</param>
        /// <param name="processKey">The process key used to create the brep</param>
        /// <param name="brepData">Byte arrayfor brep data.</param>
        /// <param name="dataSize">Byte array length.</param>
        public CadDocSharableBrepData(
            CadDocSharableDataList<ICadSharableBrepData> ownedBrepList,
            ICadPart ownerPart,
            string processKey,
            byte[] brepData,
            int dataSize)
            : base(ownerPart.OwnerCadDoc.AllocateNewId(), ownedBrepList, processKey)
        {
            // The new entry counts the owner part as one reference, before the data is stored.
            IncrementRefCount(ownerPart);
            AddBrepData(brepData, dataSize);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="ownedBrepList">Owner brep list.</param>
        /// <param name="ownerId">Owner part ID.</param>
        /// <param name="processKey">The process key used to create the brep</param>
        /// <param name="brepData">Byte arrayfor brep data.</param>
        /// <param name="dataSize">Byte array length.</param>
        public CadDocSharableBrepData(
            int id,
            CadDocSharableDataList<ICadSharableBrepData> ownedBrepList,
            int ownerId,
            string processKey,
            byte[] brepData,
            int dataSize)
            : base(id, ownedBrepList, processKey)
        {
            IncrementRefCount(ownerId);
            AddBrepData(brepData, dataSize);
        }

        #endregion

        #region ICadSharableBrepData Members

        /// <summary>
        /// This method adds data for brep surface
        /// </summary>
        /// <param name="brepData">Byte array.</param>
        /// <param name="dataSize">Array length.</param>
        public void AddBrepData(byte[] brepData, int dataSize)
        {
            // With any cache mode the bytes go only to the cache and no blob is kept, so reading
            // back needs the same mode.
            if(CoreCacheManager.Instance.GetCacheMode() != ECacheMode.ENoCache)
            {
                // A missing cache entry gives null data, and there is nothing to store then.
                if (brepData != null)
                {
                    AddToCache(brepData);
                }
                return;
            }

            blobData = new CadDocBlobData(EBlobDataType.EBrep, brepData, dataSize);
        }

        private void AddToCache(byte[] brepData)
        {
            // The cache document key is the owner part id written in invariant culture.
            ICachePartDocument partCache = CoreCacheManager.Instance.GetCacheDocument(OwnerPartId.ToString(CultureInfo.InvariantCulture)) as ICachePartDocument;
            if (partCache != null)
            {
                // Brep data is stored under the process key, so two breps with the same key for
                // one part share a cache entry.
                if (!partCache.SetBRepData(ProcessKey, brepData))
                {
                    throw new Exception("Error adding brep data to cache.");
                }
            }
            else
            {
                throw new Exception("Could not retrieve the cache document from cache manager.");
            }
        }

        /// <summary>
        /// This method retrieves the brep data.
        /// </summary>
        /// <param name="brepData">Byte array.</param>
        /// <param name="dataSize">Byte length.</param>
        public void GetBrepData(
            out byte[] brepData,
            out int dataSize)
        {
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.ENoCache)
            {
                ICachePartDocument partCache = CoreCacheManager.Instance.GetCacheDocument(OwnerPartId.ToString(CultureInfo.InvariantCulture)) as ICachePartDocument;
                if (partCache != null)
                {
                    brepData = partCache.GetBrepData(ProcessKey);
                    // A missing cache entry gives null data with a size of 0, not an exception.
                    dataSize = brepData == null ? 0 : brepData.Length;
                    return;
                }

                throw new Exception("Could not retrieve the cache document from cache manager.");
            }

            // When there is no cache, the blob set in AddBrepData is used; if the data was added
            // while caching was on, no blob exists here.
            blobData.GetBlobData(EBlobDataType.EBrep, out brepData, out dataSize);
        }

        public void SetFaceData(BrepFaceData faceData, ICadPart ownerPart)
        {
            var face = new CadDocBrepFace(ownerPart, this, faceData.FacePid, faceData.Color)
            {
                GeometricSignature = faceData.Signature,
                HasColorAttribute = faceData.HasColorAttribute
            };

            AddFace(face);
        }

        public IEnumerable<ICadFace> GetFaces()
        {
            // The live collection is returned, not a copy, so adding or clearing faces during
            // enumeration affects the caller.
            return faces;
        }

        public IList<ICadFace> FindFacesByFingerprint(ICoreFingerprint faceFingerprint)
        {
            return faces.FindByFingerprint(faceFingerprint);
        }

        public ICadFace FindFaceByPid(int facePid)
        {
            return faces.FindByPrimaryId(facePid);
        }

        public void AddFace(ICadFace face)
        {
            faces.Add(face);
        }

        public void ClearFaces()
        {
            faces.Clear();
        }

        public ICadFace GetFirstAddedFace()
        {
            return faces.GetFirstAddedItem();
        }

        public int FaceCount
        {
            get { return faces.Count; }
        }
        #endregion

        #region Public methods

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "CadDocSharableBrepData, id {0}", Id);
        }

        #endregion

        #region Members
        // Blobbed data id/data.
        private CadDocBlobData blobData;
        private readonly FingerprintedCollection<ICadFace> faces = new FingerprintedCollection<ICadFace>();
        #endregion
    }
}
