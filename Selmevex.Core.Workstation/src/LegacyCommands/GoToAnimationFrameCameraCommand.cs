using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    /// <summary>
    /// Applies the camera settings stored in the animation frame contextStep to the render control.
    /// </summary>
    public class GoToAnimationFrameCameraCommand : AnimationFrameManipulator
    {
        #region Constructor

        public GoToAnimationFrameCameraCommand() : base("Go To Camera Position", "Position the model according to the camera position that is recorded in the frame.")
        {
        }
        #endregion Constructor

        #region Core Command

        /// <summary>
        /// Name of the command to be used in scripts.
        /// </summary>
        public override string CommandName => "GoToAnimationFrameCamera";

        /// <summary>
        /// Determine whether the command can be performed at this time.
        /// </summary>
        /// <returns>True if the command can be executed</returns>
        protected override bool OnEvaluateCanExecute()
        {
            // The check looks the frame up in CadProduct, the same source OnExecute
            // reads it from, so the frame found here is the one that is applied.
            return contextStep != ViewId.InvalidId && CadProduct.GetAnimationFrameById(contextStep) != null;
        }

        protected override void OnExecute(Framework.Documents.ProgressTracker progressTracker, object commandParameter)
        {
            this.renderControl.CameraSettings = CadProduct.GetAnimationFrameById(contextStep).CameraSettings;
        }
        #endregion Core Command

    }
}
