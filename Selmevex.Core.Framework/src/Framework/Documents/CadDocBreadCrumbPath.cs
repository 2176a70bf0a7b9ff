using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The path of an occurrence from the root of the occurrence tree: the root assembly id,
    /// then for every level the id of the instance and the id of the component it places.
    /// Two paths are equal when they hold the same ids in the same order.
    /// </summary>
    [Serializable]
    public class CadDocBreadCrumbPath : Formats.IdBasedPath<int>
    {
        private readonly List<int> path;

        public CadDocBreadCrumbPath()
        {
            path = new List<int>();
        }

        /// <summary>
        /// A copy of the given path, which may then be extended without changing the original.
        /// </summary>
        public CadDocBreadCrumbPath(CadDocBreadCrumbPath other)
        {
            path = other == null ? new List<int>() : new List<int>(other.path);
        }

        /// <summary>
        /// A copy of the given ids with the first one (the root assembly id) replaced by the given
        /// root id, so that a path taken from another document applies to this one.
        /// </summary>
        public CadDocBreadCrumbPath(IList<int> ids, int rootId)
        {
            path = ids == null ? new List<int>() : new List<int>(ids);
            if (path.Count > 0)
            {
                path[0] = rootId;
            }
            else
            {
                path.Add(rootId);
            }
        }

        /// <summary>
        /// The ids, root first.
        /// </summary>
        public override IList<int> Path
        {
            get { return path; }
        }

        public int Depth
        {
            get { return path.Count; }
        }

        public int this[int index]
        {
            get { return path[index]; }
        }

        public override void AddId(int id)
        {
            path.Add(id);
        }

        /// <summary>
        /// Appends the given ids.
        /// </summary>
        public void AddPath(IList<int> ids)
        {
            if (ids != null)
            {
                path.AddRange(ids);
            }
        }

        /// <summary>
        /// Throws when the path does not end with the given id.
        /// </summary>
        public void VerifyLastId(int id)
        {
            if (path.Count == 0 || path[path.Count - 1] != id)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "Breadcrumb path '{0}' does not end with id {1}.", this, id));
            }
        }

        /// <summary>
        /// Throws when the last id also appears earlier in the path, which would mean that a
        /// component contains itself.
        /// </summary>
        public void VerifyLastIdIsNotRepeated()
        {
            if (path.Count == 0)
            {
                return;
            }

            int lastId = path[path.Count - 1];
            if (path.IndexOf(lastId) != path.Count - 1)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "Breadcrumb path '{0}' repeats id {1}.", this, lastId));
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as CadDocBreadCrumbPath;
            return other != null && path.SequenceEqual(other.path);
        }

        public override int GetHashCode()
        {
            int hash = 17;
            foreach (int id in path)
            {
                hash = unchecked(hash * 31 + id);
            }
            return hash;
        }

        /// <summary>
        /// The ids separated by '/', root first.
        /// </summary>
        public override string ToString()
        {
            return string.Join("/", path.Select(id => id.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
