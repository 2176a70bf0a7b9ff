/*
 * Base for heavy per-part data, brep or mesh, that is owned by one part and registered in a
 * CadDocSharableDataList. Its "reference count" is a single owner part id: incrementing sets it,
 * and decrementing checks it and clears it to -1. DecrementRefCount also deletes the data from the
 * part's cache document outside Disk mode, clears the process key, and removes the item from its
 * owning list. After saved data is loaded, ResolveBreadcrumbs looks the stored owner id up as a
 * part and sets the owner again through that part.
 */
using System;
using System.Globalization;

using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Documents;
using Selmevex.Core.Component.Caching.Interfaces.Manager;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public abstract class CadDocSharableHeavyData<T> : ICadSharableHeavyData where T: class, ICadSharableHeavyData
    {
        #region Constructor(s)
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id"></param>
        /// <param name="ownedDataList"></param>
        /// <param name="processKey"></param>
        protected CadDocSharableHeavyData(int id, CadDocSharableDataList<T> ownedDataList, string processKey)
        {
            this.id = id;
            this.ownedDataList = ownedDataList;
            ProcessKey = processKey;
        }
        #endregion
        
        #region Data
        /// <summary>
        /// The pool this item belongs to; DecrementRefCount removes the item from it.
        /// </summary>
        private readonly CadDocSharableDataList<T> ownedDataList;
        private readonly int id;
        /// <summary>
        /// -1 means no owner.
        /// </summary>
        private int ownerPartId = -1;
        /// <summary>
        /// The key for this item's entry in the cache document; it is cleared to empty on teardown.
        /// </summary>
        private string processKey = "";
        #endregion

        #region ICadSharableHeavyData Members

        public string ProcessKey
        {
            get { return processKey; }
            // Private because this should only be set during construction
            private set { processKey = value; }
        }

        public int OwnerPartId
        {
            get { return ownerPartId; }
        }

        /// <summary>
        /// Not serialized, so handlers must be attached again after the object is deserialized.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler SharableHeavyDataDeleted;

        /// <summary>
        /// Adds a ref to this data by the specified part.
        /// </summary>
        /// <param name="part"></param>
        public void IncrementRefCount(ICadPart part)
        {
            if (part == null)
            {
                throw new Exception("Entity cannot be null");
            }
            // Replaces any previous owner rather than counting, so a second part calling this
            // takes over ownership.
            ownerPartId = part.Id;
        }

        /// <summary>
        /// Sets the owner from a bare id without checking it; used for data rebuilt from saved
        /// state.
        /// </summary>
        protected void IncrementRefCount(int partId)
        {
            ownerPartId = partId;
        }

        public void OnShareAbleHeavyDataDeleted()
        {
            if (SharableHeavyDataDeleted != null)
            {
                SharableHeavyDataDeleted(this, EventArgs.Empty);
            }
        }

        public void DecrementRefCount(ICadPart inEntity)
        {
            if (inEntity == null)
            {
                throw new Exception("Entity cannot be null");
            }

            int partId = inEntity.Id;

            // Only the current owner may release the data. Any other part id throws and leaves the
            // state unchanged.
            if (partId != ownerPartId)
            {
                throw new Exception("Entity does not appear in the ref-count list");
            }
            ownerPartId = -1;

            // Only mesh data raises the deleted event here; brep data is torn down without it.
            if ((this as ICadSharableMeshData) != null)
            {
                if (SharableHeavyDataDeleted != null)
                    SharableHeavyDataDeleted(this, EventArgs.Empty);
            }
            // In Disk mode nothing is in the cache, so the cache deletion is skipped.
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.Disk)
            {
                // Remove the data from the cache
                if (partId != -1)
                {
                    // Uses the saved local partId, because ownerPartId was already reset to -1
                    // above; for part 7 the document key is "7".
                    var cachePartDoc = CoreCacheManager.Instance.GetCacheDocument(partId.ToString(CultureInfo.InvariantCulture)) as ICachePartDocument;
                    if (cachePartDoc != null)
                    {
                        // The entry is deleted under processKey, which is still set at this point.
                        if (this is ICadSharableBrepData)
                        {
                            if (!cachePartDoc.DeleteBRepData(processKey))
                            {
                                throw new Exception("Error deleting brep data from cache.");
                            }
                        }
                        else
                        {
                            if (this is ICadSharableMeshData)
                            {
                                if (!cachePartDoc.DeleteMeshData(processKey))
                                {
                                    throw new Exception("Error deleting mesh data from cache.");
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new Exception("Could not retreive the cache document from cache manager.");
                    }
                }
                else
                {
                    throw new Exception("Cannot delete the sharable data because the part id is incorrect.");
                }
            }

            // Cleared only after the cache deletion, which needs the key.
            ProcessKey = "";
            // Removes the item by the owner id it was registered under. If the list does not hold
            // that id, the list throws.
            ownedDataList.Remove(partId);
        }

        /// <summary>
        /// Resolves any breadcrumbs left when the visualization data was read from the CVS file.
        /// In this area we need to increment the part reference by locating the owner part using
        /// the part Id set when the data was read.
        /// </summary>
        /// <param name="inCadDocument"></param>
        public void ResolveBreadcrumbs(ICadDocument inCadDocument)
        {
            // ownerPartId here holds the id restored with the saved data. If the lookup yields
            // null, IncrementRefCount throws.
            ICadPart part = inCadDocument.GetProduct().PartById(ownerPartId);
            // Reset the breadcrumb by incrementing the refcount again.
            this.IncrementRefCount(part);
        }

        /// <summary>
        /// ICadSharableHeavyData ID
        /// </summary>
        public int Id
        {
            get { return id; }
        }

        #endregion
    }
}
