/*
 * Declares an animation sequence as an observable, ordered list of frames that can be looked up by
 * the id of the view a frame contains, deep-copied and extended with a duplicate frame.
 */
using System.Collections.ObjectModel;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A named, ordered list of animation frames.
    /// </summary>
    public interface IAnimationSequence
    {
        AnimationSequenceId Id { get; }

        string Name { get; }

        ObservableCollection<IAnimationFrame> Frames { get; }

        int UpdateCounter { get; }

        KeyCellBinding WorkInstructionBinding { get; set; }

        IAnimationFrame GetFrame(ViewId containedViewId);

        IAnimationSequence DeepCopy(ICadDocument cadDocument);

        IAnimationSequence DeepCopyAndPreserveId(ICadDocument cadDocument);

        /// <summary>
        /// Looks frames up by the contained view's id, like GetFrame, but returns a position in
        /// Frames.
        /// </summary>
        int GetFrameIndex(ViewId containedViewId);

        /// <summary>
        /// UpdateCounter exposes the count this method raises.
        /// </summary>
        void IncrementUpdateCounter();

        void InsertDuplicateFrame(ViewId containedViewId, string newFrameName);

        PlayState PlayState { get; set; }

        event EventHandler<AnimationSequenceChangedEventArgs> SequenceChanged;
    }
}
