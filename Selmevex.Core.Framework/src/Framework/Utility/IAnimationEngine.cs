using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>Plays an evaluated animation sequence frame by frame on its target (the 3D view).</summary>
    public interface IAnimationEngine
    {
        bool IsPlaying { get; }

        event EventHandler<AnimationSequenceEventArgs> StartedPlaying;

        event EventHandler<AnimationFrameEventArgs> PlayingFrame;

        event EventHandler<AnimationSequenceFinishedEventArgs> FinishedPlaying;

        void Play(IEvaluatedAnimationSequence sequence);

        /// <summary>Stops playing where it is (FinishedPlaying reports it as not completed).</summary>
        void Pause();
    }
}
