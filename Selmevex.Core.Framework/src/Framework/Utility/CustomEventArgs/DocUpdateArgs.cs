using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility.CustomEventArgs
{
    /// <summary>
    /// Says which entities of a document changed and how.
    /// </summary>
    [Serializable]
    public class DocUpdateArgs : EventArgs
    {
        public DocUpdateArgs(IList<int> entityIds, DocUpdateType updateType)
            : this(null, entityIds, updateType)
        {
        }

        public DocUpdateArgs(int? ownerId, IList<int> entityIds, DocUpdateType updateType)
        {
            OwnerId = ownerId;
            EntityIds = entityIds ?? new List<int>();
            UpdateType = updateType;
        }

        /// <summary>
        /// The entity that owns the changed entities, or null when there is none.
        /// </summary>
        public int? OwnerId { get; }

        public IList<int> EntityIds { get; }

        public DocUpdateType UpdateType { get; }
    }
}
