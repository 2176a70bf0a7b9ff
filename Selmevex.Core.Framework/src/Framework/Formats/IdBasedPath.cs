using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// A path of ids from a root down to an entity, such as an occurrence's breadcrumb path.
    /// </summary>
    [Serializable]
    public abstract class IdBasedPath<T>
    {
        public abstract IList<T> Path { get; }

        public abstract void AddId(T id);

        /// <summary>
        /// Appends the other path's ids.
        /// </summary>
        public void AddPath(IdBasedPath<T> other)
        {
            if (other == null)
            {
                return;
            }
            foreach (T id in new List<T>(other.Path))
            {
                AddId(id);
            }
        }

        public void Clear()
        {
            Path.Clear();
        }
    }
}
