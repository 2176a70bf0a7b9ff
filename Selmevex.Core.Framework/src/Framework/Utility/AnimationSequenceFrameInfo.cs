using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>A frame of an animation sequence (both null when none is selected).</summary>
    public class AnimationSequenceFrameInfo
    {
        public AnimationSequenceFrameInfo(IAnimationSequence sequence, IAnimationFrame frame)
        {
            Sequence = sequence;
            Frame = frame;
        }

        public IAnimationSequence Sequence { get; private set; }

        public IAnimationFrame Frame { get; private set; }
    }
}
