using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Heavy geometry data (a B-rep or a mesh) of one part, found again by the key of the process
    /// that made it. With caching on, the payload lives in the part's cache document.
    /// </summary>
    public interface ICadSharableHeavyData
    {
        int Id { get; }

        /// <summary>
        /// The key of the process (import or tessellation settings) that made the data.
        /// </summary>
        string ProcessKey { get; }

        /// <summary>
        /// The id of the owning part, -1 when released.
        /// </summary>
        int OwnerPartId { get; }

        /// <summary>
        /// Releases the data from its owning part and removes it from the cache and its list.
        /// </summary>
        void DecrementRefCount(ICadPart inEntity);

        /// <summary>
        /// Tells the subscribers that the data has been deleted.
        /// </summary>
        void OnShareAbleHeavyDataDeleted();

        /// <summary>
        /// Links the data to its owning part again after loading.
        /// </summary>
        void ResolveBreadcrumbs(ICadDocument inCadDocument);
    }
}
