using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>An animation sequence stopped playing: at its end (Completed) or paused.</summary>
    public class AnimationSequenceFinishedEventArgs : EventArgs
    {
        public AnimationSequenceFinishedEventArgs(bool completed)
        {
            Completed = completed;
        }

        public bool Completed { get; private set; }
    }
}
