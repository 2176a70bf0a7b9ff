/*
 * Applies the camera settings stored for the context view to the render control. It can execute
 * only while a context view is set and the product can find that view.
 */
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class GoToCameraPositionCommand : ViewManipulator
    {
        #region Constructor

        public GoToCameraPositionCommand():base("Go To Camera Position", "Position the model according to the camera position that is recorded in the view.")
        {}

        #endregion Constructor

        #region Core Command

        public override string CommandName => "GoToCameraPosition";

        protected override bool OnEvaluateCanExecute()
        {
            return contextView != ViewId.InvalidId && CadProduct.GetViewById(contextView) != null;
        }

        protected override void OnExecute(Framework.Documents.ProgressTracker progressTracker, object commandParameter)
        {
            // The view is looked up again at execute time rather than being reused from the
            // can-execute check.
            this.renderControl.CameraSettings = CadProduct.GetViewById(contextView);
        }
        #endregion Core Command

    }
}
