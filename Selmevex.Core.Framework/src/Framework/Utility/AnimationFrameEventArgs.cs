using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The animation reached a frame of the playing sequence.</summary>
    public class AnimationFrameEventArgs : EventArgs
    {
        public AnimationFrameEventArgs(int frameIndex)
        {
            FrameIndex = frameIndex;
        }

        public int FrameIndex { get; private set; }
    }
}
