/*
 * Command that forwards to the render view's SnapAnnotationToModelPlane, enabled only while the
 * current selection includes a 3D annotation occurrence, and re-evaluated on each selection
 * change.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class SnapAnnotationToModelPlaneCommand : SelectedEntityWatcher
    {
        public override string CommandName => "SnapAnnotationToModelPlane";

        private ICoreRenderer renderControl;

        /// <summary>
        /// Write-only and filled from the RenderView parameter; OnExecute calls through it
        /// directly, so it must be set before execution.
        /// </summary>
        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControl { set => renderControl = value; }

        public SnapAnnotationToModelPlaneCommand() : base("Snap Annotation to Model Plane", "Snaps selected annotations to the current model plane")
        {
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            renderControl.SnapAnnotationToModelPlane();
        }

        protected override void OnSelectionChanged()
        {
            CanExecute = CurrentSelection.IsAnyAnnotation3DOccurrenceSelected;
        }
    }
}
