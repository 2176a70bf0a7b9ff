using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Where a component occurrence starts and ends during one animation step.
    /// </summary>
    public class OccurrenceFullMatrixDetails
    {
        public OccurrenceFullMatrixDetails(ICadComponentOccurrence occurrence, PlacementInfo placementFrom, PlacementInfo placementTo)
        {
            Occurrence = occurrence;
            PlacementFrom = placementFrom;
            PlacementTo = placementTo;
        }

        public ICadComponentOccurrence Occurrence { get; }

        public PlacementInfo PlacementFrom { get; set; }

        public PlacementInfo PlacementTo { get; set; }

        /// <summary>
        /// A copy with its own placements; the occurrence is shared.
        /// </summary>
        public OccurrenceFullMatrixDetails DeepCopy()
        {
            return new OccurrenceFullMatrixDetails(Occurrence, PlacementFrom?.DeepCopy(), PlacementTo?.DeepCopy());
        }
    }
}
