using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A node of the occurrence tree: a component occurrence or a child occurrence under one.
    /// </summary>
    public interface ICadOccurrence : ICadEntity, IDynamicObjectWithHierarchy
    {
        /// <summary>
        /// The component occurrence above this one; null for the root.
        /// </summary>
        ICadComponentOccurrence Parent { get; }

        bool IsDeleted { get; }

        /// <summary>
        /// Set while the tree is rebuilt for nodes that were not found again.
        /// </summary>
        bool IsStale { get; set; }

        IEnumerable<ICadOccurrence> GetAncestors();

        IEnumerable<ICadOccurrence> GetSubtreeOccurrences();

        /// <summary>
        /// The subtree, using and filling the given cache keyed by occurrence id.
        /// </summary>
        ICadOccurrence[] GetSubtreeOccurrences(Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap);
    }
}
