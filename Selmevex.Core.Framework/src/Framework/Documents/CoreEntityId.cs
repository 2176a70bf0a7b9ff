using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Identifies an entity within one document: its type, its document id, the id of its parent
    /// (the owning part for faces and edges, the owning component for views) and, for things
    /// seen through an occurrence, the breadcrumb path of that occurrence. The text form is
    /// "Type|EntityId|ParentId|crumb,crumb,...".
    /// </summary>
    [Serializable]
    public class CoreEntityId : IEquatable<CoreEntityId>
    {
        /// <summary>
        /// The parent id of an id made without a parent.
        /// </summary>
        internal const int NoParent = -1;

        private const char Separator = '|';

        private readonly ReadOnlyCollection<int> occurrenceBreadcrumb;

        public CoreEntityId(EntityType entityType, int entityId, int parentId)
            : this(entityType, entityId, parentId, null)
        {
        }

        /// <param name="occurrenceBreadcrumb">The breadcrumb path of the occurrence, or null.</param>
        public CoreEntityId(EntityType entityType, int entityId, int parentId, IEnumerable<int> occurrenceBreadcrumb)
        {
            EntityType = entityType;
            EntityId = entityId;
            ParentId = parentId;
            this.occurrenceBreadcrumb = new ReadOnlyCollection<int>(occurrenceBreadcrumb?.ToList() ?? new List<int>());
        }

        public EntityType EntityType { get; }

        public int EntityId { get; }

        /// <summary>
        /// The parent's id, or -1 when there is none.
        /// </summary>
        public int ParentId { get; }

        public bool HasParentId => ParentId != NoParent;

        /// <summary>
        /// The breadcrumb path of the occurrence the entity is seen through; empty for a
        /// definition.
        /// </summary>
        public IList<int> OccurrenceBreadcrumb => occurrenceBreadcrumb;

        public bool HasBreadcrumb => occurrenceBreadcrumb.Count > 0;

        public static CoreEntityId FromString(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }
            string[] parts = text.Split(Separator);
            if (parts.Length != 4)
            {
                throw new FormatException("Invalid core entity id: " + text);
            }
            EntityType entityType = (EntityType)Enum.Parse(typeof(EntityType), parts[0]);
            int entityId = int.Parse(parts[1], CultureInfo.InvariantCulture);
            int parentId = parts[2].Length == 0 ? NoParent : int.Parse(parts[2], CultureInfo.InvariantCulture);
            IEnumerable<int> crumb = parts[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => int.Parse(id, CultureInfo.InvariantCulture));
            return new CoreEntityId(entityType, entityId, parentId, crumb);
        }

        public override string ToString()
        {
            return string.Join(Separator.ToString(),
                EntityType.ToString(),
                EntityId.ToString(CultureInfo.InvariantCulture),
                HasParentId ? ParentId.ToString(CultureInfo.InvariantCulture) : string.Empty,
                string.Join(",", occurrenceBreadcrumb.Select(id => id.ToString(CultureInfo.InvariantCulture))));
        }

        public bool Equals(CoreEntityId other)
        {
            return other != null &&
                   EntityType == other.EntityType &&
                   EntityId == other.EntityId &&
                   ParentId == other.ParentId &&
                   occurrenceBreadcrumb.SequenceEqual(other.occurrenceBreadcrumb);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CoreEntityId);
        }

        public override int GetHashCode()
        {
            int hash = (EntityType.GetHashCode() * 397) ^ EntityId ^ (ParentId * 7919);
            foreach (int id in occurrenceBreadcrumb)
            {
                hash = (hash * 31) ^ id;
            }
            return hash;
        }
    }
}
