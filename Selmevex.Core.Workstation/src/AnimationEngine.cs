using System;
using System.Diagnostics;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Plays an evaluated animation sequence on its target (the render controller) on the ticks of
    /// a user interface timer. Each frame lasts its Time in seconds: on every tick the target is told
    /// which frame is playing and how far into it the play is, and each frame reached is announced
    /// (PlayingFrame) and handed to the target as a new step, so none is skipped on a slow tick.
    /// </summary>
    public class AnimationEngine : IAnimationEngine
    {
        private readonly IAnimationTarget target;
        private readonly UiTimer timer;
        private readonly Stopwatch clock = new Stopwatch();
        private IEvaluatedAnimationSequence playing;
        private int frameIndex;

        public AnimationEngine(IAnimationTarget target, UiTimer timer)
        {
            this.target = target;
            this.timer = timer;
            timer.Tick += OnTick;
        }

        public event EventHandler<AnimationSequenceEventArgs> StartedPlaying;

        public event EventHandler<AnimationFrameEventArgs> PlayingFrame;

        public event EventHandler<AnimationSequenceFinishedEventArgs> FinishedPlaying;

        public bool IsPlaying => playing != null;

        /// <summary>
        /// Starts the sequence from its first frame; a sequence playing already is stopped first.
        /// A sequence without frames plays nothing.
        /// </summary>
        public void Play(IEvaluatedAnimationSequence sequence)
        {
            if (sequence == null || sequence.FrameCount == 0)
            {
                return;
            }

            Pause();
            playing = sequence;
            frameIndex = -1;
            target.StartAnimation(sequence);
            StartedPlaying?.Invoke(this, new AnimationSequenceEventArgs(sequence));
            clock.Restart();
            timer.Start();
        }

        public void Pause()
        {
            if (IsPlaying)
            {
                Finish(false);
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (!IsPlaying)
            {
                return;
            }

            // The frame the elapsed time falls in, and when that frame began.
            double elapsed = clock.Elapsed.TotalSeconds;
            double frameStart = 0.0;
            int index = 0;
            while (index < playing.FrameCount - 1 && elapsed >= frameStart + playing[index].Time)
            {
                frameStart += playing[index].Time;
                index++;
            }

            // Frames passed over between two ticks are played to their end as new steps.
            bool isNewStep = false;
            while (frameIndex < index)
            {
                frameIndex++;
                PlayingFrame?.Invoke(this, new AnimationFrameEventArgs(frameIndex));
                if (frameIndex < index)
                {
                    target.UpdateAnimation(playing[frameIndex], playing[frameIndex].Time, NextFrame(frameIndex), true);
                }
                else
                {
                    isNewStep = true;
                }
            }

            var frame = playing[index];
            target.UpdateAnimation(frame, System.Math.Min(elapsed - frameStart, frame.Time), NextFrame(index), isNewStep);
            if (index == playing.FrameCount - 1 && elapsed >= frameStart + frame.Time)
            {
                Finish(true);
            }
        }

        private IEvaluatedAnimationFrame NextFrame(int index)
        {
            return index + 1 < playing.FrameCount ? playing[index + 1] : null;
        }

        /// <summary>
        /// Stops the timer before the target and the listeners hear of it, so they see the engine
        /// idle (IsPlaying false).
        /// </summary>
        private void Finish(bool completed)
        {
            timer.Stop();
            clock.Stop();
            playing = null;
            target.StopAnimation(completed);
            FinishedPlaying?.Invoke(this, new AnimationSequenceFinishedEventArgs(completed));
        }
    }
}
