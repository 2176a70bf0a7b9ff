/*
 * Two commands that send the ids of the selected component occurrences to the render view. One
 * resets only placement, and the other also resets coordinate systems. Both get selection tracking
 * from SelectedEntityWatcher, which calls OnSelectionChanged whenever the selection list raises
 * SelectionChanged, so each command follows whether a component occurrence is selected. The render
 * view arrives through the RenderView command parameter, and OnExecute dereferences it directly,
 * so it must be injected before execution.
 */
using System.Linq;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class ResetPlacementCommand : SelectedEntityWatcher
    {
        public override string CommandName => "ResetPlacement";

        public ResetPlacementCommand()
         : base("Reset Placement", 
                "Moves the selected occurrences back to their original locations but preserves any "
              + "modification to the coordinate systems")
        {
        }

        /// <summary>
        /// Set only through the write-only RenderControl property below; nothing in this class
        /// reads it back except OnExecute.
        /// </summary>
        Selmevex.Core.Component.UI.Interfaces.DataObjects.ICoreRenderer renderControl;

        [CoreCommandParameter("RenderView", "RenderView")]
        public Selmevex.Core.Component.UI.Interfaces.DataObjects.ICoreRenderer RenderControl
        {
            set { renderControl = value; }
        }

        protected override void OnExecute(Selmevex.Core.Framework.Documents.ProgressTracker progressTracker, object commandParameter)
        {
            // Collects the Id of every selected component occurrence into a list; the renderer
            // moves them.
            renderControl.ResetPlacement(CurrentSelection.GetComponentOccurrences().Select(c => c.Id).ToList());
        }

        protected override void OnSelectionChanged()
        {
            // Recomputed on each selection change event forwarded by the base class.
            CanExecute = CurrentSelection.IsAnyComponentOccurrenceSelected;
        }
    }

    public class ResetPlacementAndCoordinateSystemsCommand : SelectedEntityWatcher
    {
        public override string CommandName => "ResetPlacementAndCoordinateSystems";

        public ResetPlacementAndCoordinateSystemsCommand()
         : base("Reset Placement and Coordinate System", 
                "Moves the selected occurrences back to their original locations (including the coordinate systems)")
        {
        }

        Selmevex.Core.Component.UI.Interfaces.DataObjects.ICoreRenderer renderControl;

        [CoreCommandParameter("RenderView", "RenderView")]
        public Selmevex.Core.Component.UI.Interfaces.DataObjects.ICoreRenderer RenderControl
        {
            set { renderControl = value; }
        }

        protected override void OnExecute(Selmevex.Core.Framework.Documents.ProgressTracker progressTracker, object commandParameter)
        {
            // Same id collection as ResetPlacementCommand, but the renderer call also restores the
            // coordinate systems.
            renderControl.ResetPlacementAndCoordinateSystems(CurrentSelection.GetComponentOccurrences().Select(c => c.Id).ToList());
        }

        protected override void OnSelectionChanged()
        {
            // Enabled under the same rule as ResetPlacementCommand, so the two commands are
            // enabled or disabled together.
            CanExecute = CurrentSelection.IsAnyComponentOccurrenceSelected;
        }
    }
}
