/*
 * Opens the renderer's opacity tool for the selected entities; the renderer is injected as the
 * RenderView parameter and does the work itself. The command is enabled while a product exists and
 * some component occurrence is selected.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class ShowOpacitySelectorCommand : SelectedEntityWatcher
    {
        public override string CommandName => "Opacity";

        private ICoreRenderer m_RenderControl;

        public ShowOpacitySelectorCommand() : base("Set Opacity", "Select an opacity to apply to selected entities")
        {
        }

        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControl
        {
            set
            {
                m_RenderControl = value;
            }
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            m_RenderControl.ShowOpacityTool();
        }

        protected override void OnSelectionChanged()
        {
            // Uses the same rule as ApplyOpacityPreferenceCommand, so the two commands are enabled
            // together.
            CanExecute = CadProduct != null && CurrentSelection.IsAnyComponentOccurrenceSelected;
        }
    }
}
