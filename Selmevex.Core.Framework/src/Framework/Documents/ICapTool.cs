using System.Drawing;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Makes the caps that close the cut faces of meshes sectioned by views' clipping planes.
    /// </summary>
    public interface ICapTool
    {
        /// <summary>
        /// Adds, for every view with clipping planes, the caps of the part meshes its planes cut.
        /// </summary>
        void AddHeavyWeightViewCaps(ICadDocument cadDocument, Color capColor, bool usePartOccurrenceColor, bool compressClippingPlaneCaps, ProgressTracker progressTracker);
    }
}
