/*
 * Passes the evaluated sequence that began playing to the handlers; it is fixed when the arguments
 * are created.
 */
using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>An animation sequence started playing.</summary>
    public class AnimationSequenceEventArgs : EventArgs
    {
        public AnimationSequenceEventArgs(IEvaluatedAnimationSequence animationSequence)
        {
            AnimationSequence = animationSequence;
        }

        public IEvaluatedAnimationSequence AnimationSequence { get; private set; }
    }
}
