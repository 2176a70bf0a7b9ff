/*
 * Holds one part's tessellated mesh, the mesh controls it came with, and the visual faces derived
 * from it, as one entry in a sharable data list. As with brep data, the mesh goes into the part's
 * cache document under ProcessKey unless the cache manager is in Disk mode; in Disk mode this
 * object keeps the mesh itself. GetMesh reads from whichever place applies. The polygon and
 * tri-strip face counts are taken from the mesh at construction, so they can be read without
 * fetching it. PopulateVizFaceData turns each tri-strip face into a CadDocVizFace, with a
 * geometric signature computed from the face's bounding box and extreme point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Documents;
using Selmevex.Core.Component.Caching.Interfaces.Manager;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public class CadDocSharableMeshData: CadDocSharableHeavyData<ICadSharableMeshData>, ICadSharableMeshData
    {
        #region Constructor(s)

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ownerMeshList"></param>
        /// <param name="ownerPart"></param>
        /// <param name="processKey"></param>
        /// <param name="partMesh"></param>
        /// <param name="meshControls"></param>
        /// <param name="timeStamp"></param>
        /// <param name="isDoubleSided"></param>
        /// <param name="sourceBrepVariantKey"></param>
        public CadDocSharableMeshData(
            CadDocSharableDataList<ICadSharableMeshData> ownerMeshList,
            ICadPart ownerPart,
            string processKey,
            IPartMesh partMesh,
            MeshControls meshControls,
            uint timeStamp,
            bool isDoubleSided,
            int sourceBrepVariantKey)
            : base(ownerPart.OwnerCadDoc.AllocateNewId(), ownerMeshList, processKey)
        {
            // Must come before AddToCache, which finds the cache document through OwnerPartId.
            IncrementRefCount(ownerPart);
            
            // Outside Disk mode the partMesh field stays null and the mesh exists only in the
            // cache.
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.Disk)
            {
                AddToCache(partMesh);
            }
            else
            {
                this.partMesh = partMesh;
            }

            this.meshControls = meshControls;
            this.timeStamp = timeStamp;
            this.isDoubleSided = isDoubleSided;
            
            // The counts are read from the argument mesh in both modes, so they are set even when
            // the field is null.
            this.polyCount = partMesh.GetNumberOfPolygons();
            this.triStripFaceCount = partMesh.FaceCount;

            this.sourceBrepVariantKey = sourceBrepVariantKey;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id"></param>
        /// <param name="ownerMeshList"></param>
        /// <param name="ownerPartId"></param>
        /// <param name="processKey"></param>
        /// <param name="partMesh"></param>
        /// <param name="meshControls"></param>
        /// <param name="timeStamp"></param>
        /// <param name="isDoubleSided"></param>
        /// <param name="sourceBrepVariantKey"></param>
        public CadDocSharableMeshData(
            int id,
            CadDocSharableDataList<ICadSharableMeshData> ownerMeshList,
            int ownerPartId, 
            string processKey,
            IPartMesh partMesh,
            MeshControls meshControls,
            uint timeStamp,
            bool isDoubleSided,
            int sourceBrepVariantKey)
            : base(id, ownerMeshList, processKey)
        {
            // The rebuild path for saved data: the owner comes as a bare id and the id is supplied
            // rather than allocated. The owner is still set before the cache is used.
            IncrementRefCount(ownerPartId);
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.Disk)
            {
                AddToCache(partMesh);
            }
            else
            {
                this.partMesh = partMesh;
            }
            this.meshControls = meshControls;
            this.timeStamp = timeStamp;
            this.isDoubleSided = isDoubleSided;

            this.polyCount = partMesh.GetNumberOfPolygons();
            this.triStripFaceCount = partMesh.FaceCount;

            this.sourceBrepVariantKey = sourceBrepVariantKey;
        }
        #endregion

        #region Data
        /// <summary>
        /// Set only in Disk mode.
        /// </summary>
        private readonly IPartMesh partMesh;
        private readonly MeshControls meshControls;
        /// <summary>
        /// Can be changed through TimeStamp after construction.
        /// </summary>
        private uint timeStamp;
        private readonly bool isDoubleSided;
        /// <summary>
        /// Set by PopulateVizFaceData.
        /// </summary>
        private bool isVizOnlyPart;
        // The mesh poly count is determined first using FaceMesh.GetNumberOfPolygons and
        // later overridden using NumberOfPolygons when the InitializePersistData method is called. This 
        // is necessary due to the nature of the data consolidation performed by the newer 
        // mesher.
        private int polyCount = -1;
        /// <summary>
        /// Fixed at construction from the mesh's FaceCount.
        /// </summary>
        private readonly int triStripFaceCount = -1;
        // Note that this is initialized to -1 so Cad objects loaded from old CVS
        // files will acquire a true variant key value from TranslatedSubPart.
        private int sourceBrepVariantKey = -1;
        /// <summary>
        /// Visual faces created by PopulateVizFaceData or added through AddFace.
        /// </summary>
        private readonly FingerprintedCollection<ICadFace> faces = new FingerprintedCollection<ICadFace>();
        #endregion

        #region ICadSharableMeshData Members

        public uint TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
        }

        public bool IsDoubleSided
        {
            get { return isDoubleSided; }
        }

        public int NumberOfPolygons
        {
            get { return polyCount; }
            set { polyCount = value; }
        }

        public int NumberOfTriStripFaces
        {
            get { return triStripFaceCount; }
        }

        public int SourceBrepVariantKey
        {
            get { return sourceBrepVariantKey; }
            set { sourceBrepVariantKey = value; }
        }

        public int FaceCount
        {
            get { return faces.Count; }
        }

        /// <summary>
        /// Fetches the mesh through GetMesh, so outside Disk mode the cache entry must exist. Each
        /// call appends one face per tri-strip face, and the list is not cleared first.
        /// </summary>
        public void PopulateVizFaceData(ICadPart ownerPart1)
        {
            IsVizOnlyPart = true;
            IPartMesh mesh = GetMesh();

            // Each face copies its pid, color flag and color from the mesh face; only the
            // signature is computed here.
            foreach (ITriStripFace meshFace in mesh.TriStripFaceList)
            {
                var oldFace = new CadDocVizFace(ownerPart1, this, meshFace.FacePid)
                {
                    HasColorAttribute = meshFace.HasColorAttribute,
                    Color = meshFace.Color,
                    GeometricSignature = GetGeometricSignature(meshFace, mesh)
                };
                faces.Add(oldFace);
            }
        }

        public bool IsVizOnlyPart
        {
            get { return isVizOnlyPart; }
            set 
            {
                isVizOnlyPart = value;
            }
        }

        /// <summary>
        /// Gets the first face that was added to the internal list.
        /// </summary>
        /// <returns></returns>
        public ICadFace GetFirstAddedFace()
        {
            return faces.GetFirstAddedItem();
        }

        public void AddFace(ICadVizFace face)
        {
            faces.Add(face);
        }

        /// <summary>
        /// The mode check repeats the constructors' check, so in Disk mode this method does
        /// nothing.
        /// </summary>
        private void AddToCache(IPartMesh mesh)
        {
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.Disk)
            {
                var cachePartDoc = CoreCacheManager.Instance.GetCacheDocument(OwnerPartId.ToString(CultureInfo.InvariantCulture)) as ICachePartDocument;
                if (cachePartDoc != null)
                {
                    // Passes this object along with the mesh. A false result becomes an exception.
                    if (!cachePartDoc.SetMeshData(ProcessKey, this, mesh))
                    {
                        throw new Exception("Error adding mesh data to cache.");
                    }
                }
                else
                {
                    throw new Exception("Could not retreive the cache document from cache manager.");
                }
            }
        }

        public IPartMesh GetMesh()
        {
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.Disk)
            {
                var cachePartDoc = CoreCacheManager.Instance.GetCacheDocument(OwnerPartId.ToString(CultureInfo.InvariantCulture)) as ICachePartDocument;
                if (cachePartDoc != null)
                {
                    // The `as` cast yields null if the cached object is not an IPartMesh.
                    return cachePartDoc.GetMeshData(ProcessKey) as IPartMesh;
                }
                throw new Exception("Could not retreive the cache document from cache manager.");
            }
            // In Disk mode, returns the mesh kept at construction.
            return partMesh;
        }

        public MeshControls GetMeshControls()
        {
            return meshControls;
        }

        public IList<ICadFace> FindFacesByFingerprint(Selmevex.Core.Framework.Interfaces.Utility.ICoreFingerprint fingerprint)
        {
            return faces.FindByFingerprint(fingerprint);
        }

        /// <summary>
        /// Builds a face's signature from three values: the size of its bounding box (passed as the
        /// diagonal), the box midpoint, and the mesh's extreme point for the face. For a box from
        /// (0,0,0) to (2,4,6), the midpoint is (1,2,3).
        /// </summary>
        private static CadGeometricSignature GetGeometricSignature(
            ITriStripFace meshFace,
            IPartMesh mesh)
        {
            var bbox = mesh.GetBBox(meshFace);
            var bboxMidPoint = bbox.Min.MidPoint(bbox.Max);
            var triStripBoxDiagonal = bbox.Size();
            var extremePoint = mesh.GetExtremePoint(meshFace);
            // Copies the extreme point's x, y and z into the framework Point3d type that the
            // signature takes.
            var extremePointPoint3d = new Selmevex.Core.Framework.Interfaces.Utility.Math.Point3d(
                extremePoint.x, 
                extremePoint.y, 
                extremePoint.z);
            var signature = new CadGeometricSignature(
                triStripBoxDiagonal,
                bboxMidPoint,
                extremePointPoint3d);
            return signature;
        }

        public ICadFace FindFaceByPid(int facePid)
        {
            return faces.FindByPrimaryId(facePid);
        }

        public IEnumerable<ICadFace> GetFaces()
        {
            return faces;
        }

        #endregion
    }
}
