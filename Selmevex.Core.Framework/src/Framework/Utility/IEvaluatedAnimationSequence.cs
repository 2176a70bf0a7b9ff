using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// An animation sequence whose frames are resolved against the current product, enumerated in
    /// frame order.
    /// </summary>
    public interface IEvaluatedAnimationSequence : IEnumerable<IEvaluatedAnimationFrame>
    {
        string Name { get; }

        int FrameCount { get; }

        IEvaluatedAnimationFrame this[int frameIndex] { get; }

        void AddFrame(IEvaluatedAnimationFrame frame);

        IEvaluatedAnimationFrame FirstValidFrame { get; }

        AnimationSequenceId Id { get; }
    }
}
