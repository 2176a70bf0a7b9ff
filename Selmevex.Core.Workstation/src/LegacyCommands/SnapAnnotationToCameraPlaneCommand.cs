/*
 * Snaps the selected 3D annotations onto the current camera plane by calling the render view.
 * Selection tracking comes from SelectedEntityWatcher. The command is enabled only while an
 * annotation occurrence is selected.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class SnapAnnotationToCameraPlaneCommand : SelectedEntityWatcher
    {
        private ICoreRenderer renderControl;

        public override string CommandName => "SnapAnnotationToCameraPlane";

        public SnapAnnotationToCameraPlaneCommand()
            : base("Snap Annotation to Camera Plane", "Snaps selected annotations to the current camera plane") { }

        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControl
        {
            set { renderControl = value; }
        }

        protected override void OnExecute(Core.Framework.Documents.ProgressTracker progressTracker, object commandParameter)
        {
            // The call takes no arguments, so the renderer decides which annotations move.
            renderControl.SnapAnnotationToCameraPlane();
        }

        protected override void OnSelectionChanged()
        {
            // Checks for annotation occurrences, unlike the component occurrence check used by the
            // other selection commands.
            CanExecute = CurrentSelection.IsAnyAnnotation3DOccurrenceSelected;
        }
    }
}
