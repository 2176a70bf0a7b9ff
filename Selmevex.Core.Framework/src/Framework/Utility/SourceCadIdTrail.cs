using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The ids that the source CAD file gave the instances on the way from the root assembly
    /// down to a component, root first. Lets a component be found again after a re-import.
    /// Two trails are equal when they hold the same ids in the same order.
    /// </summary>
    [Serializable]
    public class SourceCadIdTrail
    {
        private readonly List<uint> trail = new List<uint>();

        public int Depth
        {
            get { return trail.Count; }
        }

        public uint this[int index]
        {
            get { return trail[index]; }
        }

        public void AddId(uint id)
        {
            trail.Add(id);
        }

        /// <summary>
        /// Appends all ids of the other trail.
        /// </summary>
        public void AddPath(SourceCadIdTrail other)
        {
            if (other != null)
            {
                trail.AddRange(other.trail);
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as SourceCadIdTrail;
            return other != null && trail.SequenceEqual(other.trail);
        }

        public override int GetHashCode()
        {
            int hash = 17;
            foreach (uint id in trail)
            {
                hash = unchecked(hash * 31 + (int)id);
            }
            return hash;
        }

        /// <summary>
        /// The ids separated by '/', root first.
        /// </summary>
        public override string ToString()
        {
            return string.Join("/", trail.Select(id => id.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
