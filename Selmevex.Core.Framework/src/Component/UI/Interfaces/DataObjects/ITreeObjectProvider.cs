using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// The assembly tree's model: its nodes by entity id, their visibility, and pausing of its
    /// updates while many changes are made.
    /// </summary>
    public interface ITreeObjectProvider
    {
        /// <summary>The size of the largest part (the upper limit of hole sizes).</summary>
        double MaxPartSize { get; }

        /// <summary>The node of the entity, null when the tree has none.</summary>
        ITreeObject GetTreeObject(int entityId);

        /// <summary>The ids of the tree children (dimensions, sections...) of the entities.</summary>
        IEnumerable<int> GetChildTreeObjectEntityIds(IEnumerable<int> entityIds);

        /// <summary>Every part occurrence with its visibility in the tree.</summary>
        IEnumerable<Tuple<ICadComponentOccurrence, EHideFlag>> GetPartOccurrenceVisibility();

        /// <summary>The child occurrences (GD&amp;T, supplemental geometry...) that are shown.</summary>
        IEnumerable<ICadChildOccurrence> GetVisibleChildOccurrences();

        IEnumerable<int> GetVisibleOrPartiallyVisiblePartOccurrenceIdsOrGdtOccurrenceIdsOrSupplementalGeometryOccurrenceIds();

        void PauseTreeUpdates();

        void ResumeTreeUpdates();
    }
}
