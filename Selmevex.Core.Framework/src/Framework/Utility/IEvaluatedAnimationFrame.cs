/*
 * Declares what one frame carries for display at its Time: the view it came from, camera and
 * clipping planes, colours and placements of occurrences, and which entities are hidden, shown or
 * flashing. DeepCopy returns another frame of the same interface.
 */
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using System.Linq;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// An animation frame resolved against the current product.
    /// </summary>
    public interface IEvaluatedAnimationFrame
    {
        INamedView OriginalView { get; }

        IDictionary<ICadEntity, ICadEntity> HiddenEntities { get; }

        IDictionary<ICadEntity, ICadEntity> EffectiveHiddenEntities { get; }

        IEvaluatedAnimationFrame DeepCopy();

        ICameraSettings CameraSettings { get; }

        IEnumerable<Plane3d> ClippingPlanes { get; }

        IDictionary<ICadPartOccurrence, Color4f> ColorData { get; }

        IList<ICadEntity> EntitiesToHide { get; }

        IList<ICadEntity> EntitiesToShow { get; }

        /// <summary>
        /// The entities to hide and to show are declared twice, as entity lists and as integer id
        /// lists, and nothing here ties the two forms together.
        /// </summary>
        List<int> EntityIdsToHide { get; }

        List<int> EntityIdsToShow { get; }

        HashSet<ICadPartOccurrence> FlashingSet { get; }

        IList<OccurrenceFullMatrixDetails> PlacementData { get; }

        double Time { get; }
    }
}
