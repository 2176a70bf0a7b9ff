using System.Collections.ObjectModel;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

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

        KeyCellBinding WorkInstructionBinding { get; }

        IAnimationFrame GetFrame(ViewId containedViewId);

        IAnimationSequence DeepCopy(ICadDocument cadDocument);

        IAnimationSequence DeepCopyAndPreserveId(ICadDocument cadDocument);
    }
}
