using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Sent when an animation sequence or one of its frames changed. Both values are null when
    /// the frame list itself changed.
    /// </summary>
    public class AnimationSequenceChangedEventArgs : EventArgs
    {
        public AnimationSequenceChangedEventArgs(string changedPropertyName, IAnimationFrame changedFrame)
        {
            ChangedPropertyName = changedPropertyName;
            ChangedFrame = changedFrame;
        }

        public string ChangedPropertyName { get; }

        public IAnimationFrame ChangedFrame { get; }
    }
}
