/*
 * Holds one part's tessellated mesh together with its mesh controls, polygon and face counts, and
 * the viz faces built from it. When caching is on, the mesh is handed to the part's cache document
 * at construction and fetched back from there on every GetMesh; otherwise the instance keeps the
 * mesh itself. PopulateVizFaceData turns each tri-strip face of the mesh into a CadDocVizFace with
 * a color and a bounding-box signature. The face collection then serves lookups by pid or by
 * fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Documents;
using Selmevex.Core.Component.Caching.Interfaces.Manager;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using System.Globalization;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Sharable mesh data
    /// </summary>
    [Serializable]
    public class CadDocSharableMeshData : CadDocSharableHeavyData<ICadSharableMeshData>, ICadSharableMeshData
    {
        /// <summary>
        /// Stays null when caching is on; GetMesh then reads the cache instead.
        /// </summary>
        private readonly PartMesh partMesh;
        private readonly MeshControls meshControls;
        private uint timeStamp;

        private bool isVizOnlyPart;
        /// <summary>
        /// -1 until the constructor reads the mesh's polygon count.
        /// </summary>
        private int polyCount = -1;
        private int sourceBrepVariantKey = -1;
        private readonly FingerprintedCollection<ICadFace> faces = new FingerprintedCollection<ICadFace>();

        public int NumberOfTriStripFaces { get; } = -1;

        /// <summary>
        /// The new Id is allocated by the owning part's document; ProcessKey is already set by the
        /// base constructor before the cache is touched.
        /// </summary>
        public CadDocSharableMeshData(CadDocSharableDataList<ICadSharableMeshData> ownerMeshList, ICadPart ownerPart, string processKey, PartMesh partMesh, MeshControls meshControls, uint timeStamp, bool isDoubleSided, int sourceBrepVariantKey)
            : base(ownerPart.OwnerCadDoc.AllocateNewId(), ownerMeshList, processKey)
        {
            // Must come before AddToCache, which finds the cache document by OwnerPartId.
            IncrementRefCount(ownerPart);

            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.noCache)
            {
                AddToCache(partMesh);
            }
            else
            {
                this.partMesh = partMesh;
            }
            this.meshControls = meshControls;
            this.timeStamp = timeStamp;
            IsDoubleSided = isDoubleSided;
            // Counts are taken from the argument rather than from GetMesh, so they are available
            // even when the mesh was handed to the cache.
            polyCount = partMesh.GetNumberOfPolygons();
            NumberOfTriStripFaces = partMesh.FaceCount;

            this.sourceBrepVariantKey = sourceBrepVariantKey;
        }

        /// <summary>
        /// Variant for a known Id and owner part id, e.g. when rebuilding from stored data; no
        /// document is needed to allocate the Id.
        /// </summary>
        public CadDocSharableMeshData(int id, CadDocSharableDataList<ICadSharableMeshData> ownerMeshList, int ownerPartId, string processKey, PartMesh partMesh, MeshControls meshControls, uint timeStamp, bool isDoubleSided, int sourceBrepVariantKey)
            : base(id, ownerMeshList, processKey)
        {
            // Sets only the owner id; as in the other constructor, this must precede AddToCache.
            IncrementRefCount(ownerPartId);

            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.noCache)
            {
                AddToCache(partMesh);
            }
            else
            {
                this.partMesh = partMesh;
            }
            this.meshControls = meshControls;
            this.timeStamp = timeStamp;
            IsDoubleSided = isDoubleSided;
            polyCount = partMesh.GetNumberOfPolygons();
            NumberOfTriStripFaces = partMesh.FaceCount;

            this.sourceBrepVariantKey = sourceBrepVariantKey;
        }

        public uint TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
        }

        public bool IsDoubleSided { get; }

        public int NumberOfPolygons
        {
            get { return polyCount; }
            set { polyCount = value; }
        }

        public int SourceBrepVariantKey
        {
            get { return sourceBrepVariantKey; }
            set { sourceBrepVariantKey = value; }
        }
        
        /// <summary>
        /// Counts faces added to this instance, which is 0 until PopulateVizFaceData or AddFace
        /// runs; NumberOfTriStripFaces is the mesh's own count.
        /// </summary>
        public int FaceCount => faces.Count;

        public void PopulateVizFaceData(ICadPart ownerPart1)
        {
            // With caching on this fetches the mesh from the cache; a null result leaves the face
            // collection untouched.
            PartMesh mesh = GetMesh();
            if (mesh != null)
            {
                foreach (TriStripFace meshFace in mesh.TriStripFaceList)
                {
                    // Each viz face takes the mesh face's pid, so FindFaceByPid later maps back to
                    // the tri-strip face.
                    ICadVizFace vizFace = new CadDocVizFace(ownerPart1, this, meshFace.FacePid);
                    vizFace.HasColorAttribute = meshFace.HasColorAttribute;
                    vizFace.Color = meshFace.Color;
                    // Assigning the signature copies it into the face and drops any cached
                    // fingerprint.
                    vizFace.GeometricSignature = GetGeometricSignature(meshFace, mesh);
                    faces.Add(vizFace);
                }
            }
        }

        public bool IsVizOnlyPart
        {
            get { return isVizOnlyPart; }
            set { isVizOnlyPart = value; }
        }
        
        public ICadFace GetFirstAddedFace() => faces.GetFirstAddedItem();

        public void AddFace(ICadVizFace face) => faces.Add(face);

        private void AddToCache(PartMesh mesh)
        {
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.noCache)
            {
                var document = CoreCacheManager.Instance.GetCacheDocument(OwnerPartId.ToString(CultureInfo.InvariantCulture)) as ICachePartDocument;
                if (document != null)
                {
                    // A false return from the cache becomes an exception, so construction fails
                    // instead of leaving data with no stored mesh.
                    if (!document.SetMeshData(ProcessKey, this, mesh))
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

        public PartMesh GetMesh()
        {
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.noCache)
            {
                var document = CoreCacheManager.Instance.GetCacheDocument(OwnerPartId.ToString(CultureInfo.InvariantCulture)) as ICachePartDocument;
                if (document != null)
                {
                    // Returns null if the cached object is missing or is not a PartMesh.
                    return document.GetMeshData(ProcessKey) as PartMesh;
                }
                throw new Exception("Could not retreive the cache document from cache manager.");
            }
            return partMesh;
        }

        public MeshControls GetMeshControls() => meshControls;

        public IList<ICadFace> FindFacesByFingerprint(ICoreFingerprint fingerprint)
        {
            return faces.FindByFingerprint(fingerprint);
        }

        /// <summary>
        /// Example: a face bounding box from (0,0,0) to (2,4,6) gives centroid (1,2,3); size comes
        /// from BBox.Size, and the mesh's extreme point for the face is widened from float
        /// coordinates to a Vector3d.
        /// </summary>
        static CadGeometricSignature GetGeometricSignature(TriStripFace meshFace, PartMesh mesh)
        {
            BBox bbox = mesh.GetBBox(meshFace);
            Vector3d centroid = bbox.Min.MidPoint(bbox.Max);
            double size = bbox.Size();
            Coords3f furthestPoint = mesh.GetExtremePoint(meshFace);
            Vector3d extremePoint = new Vector3d(furthestPoint.x, furthestPoint.y, furthestPoint.z);
            var signature = new CadGeometricSignature(size, centroid, extremePoint);
            return signature;
        }

        public ICadFace FindFaceByPid(int facePid) => faces.FindByPrimaryId(facePid);
        
        public IEnumerable<ICadFace> GetFaces() => faces;
    }
}
