namespace Selmevex.Core.Framework.Utility
{
    /// <summary>What an animation engine plays on: it shows the frames and the moves between them.</summary>
    public interface IAnimationTarget
    {
        void StartAnimation(IEvaluatedAnimationSequence sequence);

        /// <summary>Shows the move from currentFrame towards nextFrame, timeIntoStep (0 to 1) of the way.</summary>
        void UpdateAnimation(IEvaluatedAnimationFrame currentFrame, double timeIntoStep, IEvaluatedAnimationFrame nextFrame, bool isNewStep);

        void StopAnimation(bool complete);
    }
}
