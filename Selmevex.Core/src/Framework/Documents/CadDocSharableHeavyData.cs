/*
 * Base for heavy CAD data that one part owns and that is registered in a CadDocSharableDataList
 * keyed by that owner. IncrementRefCount records the owner. DecrementRefCount checks the caller is
 * that owner and clears ownership. It then raises the deletion event for mesh data and, when
 * caching is on, removes the B-rep or mesh entry from the part's cache document. Finally it
 * removes the item from its list. ResolveBreadcrumbs restores the owner from the stored part id.
 */
using System;
using System.Collections.Generic;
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
    /// Sharable CAD object that contains heavy data
    /// </summary>
    /// <typeparam name="T">Sharable data type</typeparam>
    [Serializable]
    public abstract class CadDocSharableHeavyData<T> : ICadSharableHeavyData
        where T : class, ICadSharableHeavyData
    {
        protected CadDocSharableHeavyData(int id, CadDocSharableDataList<T> ownedDataLast, string processKey)
        {
            Id = id;
            ownedDataList = ownedDataLast;
            ProcessKey = processKey;
        }

        /// <summary>
        /// Handlers are not serialised, so subscribers must reattach after deserialisation.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler SharableHeavyDataDeleted;

        public string ProcessKey
        {
            get => processKey;
            private set => processKey = value;
        }
        
        /// <summary>
        /// -1 means no owner; IncrementRefCount overwrites any previous owner rather than counting.
        /// </summary>
        public int OwnerPartId { get; private set; } = -1;

        /// <summary>
        ///   Sets the specified part as the owner of this data. 
        /// </summary>
        public void IncrementRefCount(ICadPart part)
        {
            if (part == null)
            {
                throw new Exception("Entity cannot be null");
            }

            OwnerPartId = part.Id;
        }

        protected void IncrementRefCount(int partId)
        {
            OwnerPartId = partId;
        }

        /// <summary>
        /// Raises the deletion event for any subclass, unlike DecrementRefCount, which raises it
        /// only for mesh data.
        /// </summary>
        public void OnShareAbleHeavyDataDeleted()
        {
            if (SharableHeavyDataDeleted != null)
            {
                SharableHeavyDataDeleted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        ///   Releases the owning part, deletes the data from the cache and removes it from the owning list. 
        /// </summary>
        public void DecrementRefCount(ICadPart inEntity)
        {
            if (inEntity == null)
            {
                throw new Exception("Entity cannot be null");
            }

            // The id is captured before OwnerPartId is cleared, because the cache lookup and the
            // list removal below still need it.
            int partId = inEntity.Id;
            if (partId != OwnerPartId)
            {
                throw new Exception("Entity does not appear in the ref-count list");
            }

            OwnerPartId = -1;

            if (this is ICadSharableMeshData && SharableHeavyDataDeleted != null)
            {
                SharableHeavyDataDeleted(this, EventArgs.Empty);
            }
            
            // With caching off the heavy data lives only in memory, so there is no cache entry to
            // delete.
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.noCache)
            {
                // A part whose Id is -1 is rejected here, since no cache document can be found for
                // it.
                if (partId != -1)
                {
                    // Cache documents are keyed by the part id as invariant-culture text, e.g.
                    // part 42 uses "42"; the entry inside that document is keyed by the process
                    // key.
                    var document = CoreCacheManager.Instance.GetCacheDocument(partId.ToString(CultureInfo.InvariantCulture)) as ICachePartDocument;
                    if (document != null)
                    {
                        if (this is ICadSharableBrepData)
                        {
                            if (!document.DeleteBRepData(processKey))
                            {
                                throw new Exception("Error deleting brep data from cache.");
                            }
                        }
                        else if (this is ICadSharableMeshData)
                        {
                            if (!document.DeleteMeshData(processKey))
                            {
                                throw new Exception("Error deleting mesh data from cache.");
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

            // The process key is cleared only after the cache deletion, which needs it.
            processKey = "";
            
            // Removed by owner id, so the list must still map partId to this item; otherwise
            // Remove throws.
            ownedDataList.Remove(partId);
        }

        public void ResolveBreadcrumbs(ICadDocument inCadDocument)
        {
            // Throws if no part with the stored id is found, since IncrementRefCount rejects null.
            ICadPart owningPart = inCadDocument.GetProduct().PartById(OwnerPartId);
            IncrementRefCount(owningPart);
        }

        private readonly CadDocSharableDataList<T> ownedDataList;

        private string processKey = "";

        public int Id { get; }
    }
}
