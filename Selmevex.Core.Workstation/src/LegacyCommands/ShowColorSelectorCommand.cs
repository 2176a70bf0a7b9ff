/*
 * Opens the renderer's color tool for the selected entities. The renderer arrives through the
 * RenderView parameter, and the command is enabled only with a loaded product and at least one
 * selected component occurrence.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    // NOTE: This is a WPF-Specific Command.
    public class ShowColorSelectorCommand : SelectedEntityWatcher
    {
        #region Member Variables

        ICoreRenderer renderer;

        #endregion

        #region Constructor

        public ShowColorSelectorCommand() : base("Set Color", "Select a color to apply to selected entities")
        {
        }

        #endregion

        #region Public Properties

        public override string CommandName
        {
            get { return "Color"; }
        }

        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControl
        {
            set { renderer = value; }
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            renderer.ShowColorTool();
        }

        protected override void OnSelectionChanged()
        {
            // Re-evaluated on each selection change; whether a renderer has been set is not part
            // of the check.
            CanExecute = (CadProduct != null && CurrentSelection.IsAnyComponentOccurrenceSelected);
        }

        #endregion
    }
}
