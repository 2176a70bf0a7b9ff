using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// Identifies one object of the dynamic object model within a document: its type plus either
    /// its entity id or, for things seen through occurrences, a breadcrumb path of ids.
    /// </summary>
    [Serializable]
    public sealed class DynamicObjectId : IEquatable<DynamicObjectId>
    {
        private readonly int[] path;
        private readonly bool isPath;

        public DynamicObjectId(DynamicObjectTypeId objectTypeId, int entityId)
        {
            ObjectTypeId = objectTypeId;
            path = new[] { entityId };
        }

        /// <summary>
        /// The ids of the path are copied, so later changes to the path do not change the id.
        /// </summary>
        public DynamicObjectId(DynamicObjectTypeId objectTypeId, CadDocBreadCrumbPath breadCrumbPath)
        {
            ObjectTypeId = objectTypeId;
            path = breadCrumbPath?.Path?.ToArray() ?? new int[0];
            isPath = true;
        }

        public DynamicObjectTypeId ObjectTypeId { get; }

        /// <summary>
        /// What tells the object apart within its type: the entity id (an int), or the ids of the
        /// breadcrumb path (an int array).
        /// </summary>
        public object IdentifyingObject => isPath ? path.ToArray() : path[0];

        public bool Equals(DynamicObjectId other)
        {
            return other != null && isPath == other.isPath && Equals(ObjectTypeId, other.ObjectTypeId) && path.SequenceEqual(other.path);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DynamicObjectId);
        }

        public override int GetHashCode()
        {
            int hash = ObjectTypeId != null ? ObjectTypeId.GetHashCode() : 0;
            foreach (int id in path)
            {
                hash = (hash * 397) ^ id;
            }
            return hash;
        }

        public override string ToString()
        {
            return (ObjectTypeId?.DebugName ?? string.Empty) + "[" + string.Join(",", path) + "]";
        }
    }
}
