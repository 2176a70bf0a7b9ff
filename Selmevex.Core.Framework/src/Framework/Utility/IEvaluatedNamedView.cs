using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A named view resolved against the current product: the visibility and placement of live
    /// entities instead of fingerprints.
    /// </summary>
    public interface IEvaluatedNamedView
    {
        EHideFlag GetVisibility(ICadOccurrence occurrence);

        PlacementInfo GetPlacement(ICadEntity entity);
    }
}
