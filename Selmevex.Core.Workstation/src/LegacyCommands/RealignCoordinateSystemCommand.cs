/*
 * Re-aligns the coordinate system through the render view, enabled only while the current
 * selection includes a component occurrence.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;



namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class RealignCoordinateSystemCommand : SelectedEntityWatcher
    {
        private ICoreRenderer _renderControl;


        public override string CommandName
        {
            get { return "RealignCoordinateSystem"; }
        }
        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControl
        {
            set { _renderControl = value; }
        }

        public RealignCoordinateSystemCommand() 
            : base("Re-align Coordinate System", "Moves the coordinate system of a part or assembly to center of the encompassing bounding box")
        {
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // Delegates all work to the renderer supplied as the RenderView parameter, so that
            // parameter must be set before execution.
            _renderControl.RealignCoordinateSystem();
        }

        protected override void OnSelectionChanged()
        {
            // Re-evaluated on each selection change reported by the base class, so enabling tracks
            // the selection.
            CanExecute = CurrentSelection.IsAnyComponentOccurrenceSelected;
        }
    }
}
