/*
 * Removes the view override color, and with it any applied opacity, from each selected part
 * occurrence. It notifies each occurrence's observers of a visibility change, then marks the
 * renderer's view colors dirty once. The command is enabled when the selection contains some view
 * color.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using System.Linq;
using DocUpdateType = Selmevex.Core.Framework.Utility.CustomEventArgs.DocUpdateType;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class ClearColorCommand : SelectedEntityWatcher
    {
        public override string CommandName => "ClearColor";

        private ICoreRenderer m_RenderControl;

        public ClearColorCommand() : base("Clear Color and Opacity", "Clear color and opacity applied to selected entities")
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
            var selectedParts = CurrentSelection.GetComponentOccurrences().OfType<ICadPartOccurrence>();

            foreach (var occurrence in selectedParts)
            {
                // Opacity is stored as the alpha of this same Color4f, so nulling the override
                // drops color and opacity together.
                occurrence.ViewOverrideColor = null;
                // notify observers to clear opacity
                occurrence.NotifyObservers(null, DocUpdateType.Visible);
            }

            m_RenderControl.FireViewColorDirty();
        }

        protected override void OnSelectionChanged()
        {
            CanExecute = CurrentSelection.ContainsAnyViewColor;
        }
    }
}
