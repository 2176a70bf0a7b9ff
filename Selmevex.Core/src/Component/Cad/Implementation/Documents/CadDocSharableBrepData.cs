/*
 * Holds one part's boundary-representation bytes and the faces built from them, as one entry in a
 * sharable data list. Where the bytes go depends on the cache manager's mode. Outside Disk mode
 * they live in the part's cache document under ProcessKey, and that document is found by the owner
 * part id as an invariant-culture string. In Disk mode they are wrapped in a CadDocBlobData kept
 * by this object. Both constructors set the owner before storing, because the cache lookup needs
 * OwnerPartId. Faces are kept in a fingerprinted collection and can be found by pid or by
 * fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Documents;
using Selmevex.Core.Component.Caching.Interfaces.Manager;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public class CadDocSharableBrepData: CadDocSharableHeavyData<ICadSharableBrepData>, ICadSharableBrepData
    {
        #region Constructor(s)

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ownedBrepList"></param>
        /// <param name="ownerPart"></param>
        /// <param name="processKey"></param>
        /// <param name="brepData"></param>
        /// <param name="dataSize"></param>
        public CadDocSharableBrepData(CadDocSharableDataList<ICadSharableBrepData> ownedBrepList, ICadPart ownerPart, string processKey, byte[] brepData, int dataSize)
            : base(ownerPart.OwnerCadDoc.AllocateNewId(), ownedBrepList, processKey)
        {
            // The owner must be set before AddBrepData runs. AddToCache finds the cache document
            // from OwnerPartId, which is -1 until this call, so part 42's bytes reach cache
            // document "42" only in this order.
            IncrementRefCount(ownerPart);
            AddBrepData(brepData, dataSize);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id"></param>
        /// <param name="ownedBrepList"></param>
        /// <param name="ownerId"></param>
        /// <param name="processKey"></param>
        /// <param name="brepData"></param>
        /// <param name="dataSize"></param>
        public CadDocSharableBrepData(int id, CadDocSharableDataList<ICadSharableBrepData> ownedBrepList, int ownerId, string processKey, byte[] brepData, int dataSize) : base(id, ownedBrepList, processKey)
        {
            // Used when rebuilding saved data: the id and the owner part id arrive as plain
            // numbers, so no part object or new id allocation is needed. The owner-before-data
            // order still applies.
            IncrementRefCount(ownerId);
            AddBrepData(brepData, dataSize);
        }

        /// <summary>
        /// Stores the bytes wherever the current cache mode puts them. dataSize is kept only in
        /// Disk mode; in cache mode GetBrepData later reports the array length instead.
        /// </summary>
        public void AddBrepData(byte[] brepData, int dataSize)
        {
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.Disk)
            {
                AddToCache(brepData);
            }
            else
            {
                blobData = new CadDocBlobData(EBlobDataType.EBrep, brepData, dataSize);
            }
        }

        private void AddToCache(byte[] brepData)
        {
            // The cache document key is the owner part id formatted with the invariant culture, so
            // id 1200 becomes "1200" whatever the locale.
            var cachePartDoc = CoreCacheManager.Instance.GetCacheDocument(OwnerPartId.ToString(CultureInfo.InvariantCulture)) as ICachePartDocument;
            if (cachePartDoc != null)
            {
                // A false result from the cache becomes an exception, so the constructor fails
                // rather than returning an object whose bytes are not in the cache.
                if (!cachePartDoc.SetBRepData(ProcessKey, brepData))
                {
                    throw new System.Exception("Error adding brep data to cache.");
                }
            }
            else
            {
                throw new Exception("Could not retrieve the cache document from cache manager.");
            }
        }

        /// <summary>
        /// Reads from the same place AddBrepData wrote to, so it assumes the cache mode has not
        /// changed since the data was stored.
        /// </summary>
        public void GetBrepData(out byte[] brepData, out int dataSize)
        {
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.Disk)
            {
                var cachePartDoc = CoreCacheManager.Instance.GetCacheDocument(OwnerPartId.ToString(CultureInfo.InvariantCulture)) as ICachePartDocument;
                if (cachePartDoc != null)
                {
                    brepData = cachePartDoc.GetBrepData(ProcessKey);
                    // In cache mode the reported size is the full length of the returned array.
                    dataSize = brepData.Length;
                }
                else
                {
                    throw new Exception("Could not retrieve the cache document from cache manager.");
                }
            }
            else
            {
                blobData.GetBlobData(EBlobDataType.EBrep, out brepData, out dataSize);
            }
        }

        #endregion

        #region Data
        /// <summary>
        /// Faces built from this brep; lookups by pid and by fingerprint both go through this
        /// collection.
        /// </summary>
        private readonly FingerprintedCollection<ICadFace> faces = new FingerprintedCollection<ICadFace>();
        /// <summary>
        /// Set only in Disk mode; it stays null when the bytes live in the cache.
        /// </summary>
        private CadDocBlobData blobData;
        #endregion

        #region ICadSharableBrepData Members

        /// <summary>
        /// Creates a CadDocBrepFace and assigns it to the owning ICadSharableBrepData's face list.
        /// </summary>
        /// <param name="faceData"></param>
        /// <param name="ownerPart"></param>
        public void SetFaceData(BrepFaceData faceData, ICadPart ownerPart)
        {
            // The face takes its pid and color in the constructor. The signature and color flag
            // are set afterward in the initializer, and assigning the signature drops any cached
            // fingerprint of the face.
            ICadBrepFace face = new CadDocBrepFace(ownerPart, this, faceData.FacePid, faceData.Color)
            {
                GeometricSignature = faceData.Signature,
                HasColorAttribute = faceData.HasColorAttribute,
            };
            AddFace(face);
        }

        public IEnumerable<ICadFace> GetFaces()
        {
            return faces;
        }

        public int FaceCount
        {
            get { return faces.Count; }
        }

        public IList<ICadFace> FindFacesByFingerprint(Selmevex.Core.Framework.Interfaces.Utility.ICoreFingerprint faceFingerprint)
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

        #endregion

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,"CadDocSharableBrepData, id {0}",Id);
        }
    }
}
