/*
 * Applies the renderer's hotkey opacity to each selected part occurrence by rewriting the alpha of
 * its view override color, then tells the renderer that view colors changed. The RenderView
 * parameter is injected through the setter and is used during execution. The command is enabled
 * while a product exists and some component occurrence is selected.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using System.Linq;
using DocUpdateType = Selmevex.Core.Framework.Utility.CustomEventArgs.DocUpdateType;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class ApplyOpacityPreferenceCommand : SelectedEntityWatcher
    {
        public override string CommandName => "ApplyOpacityPreference";
        private ICoreRenderer m_RenderControl;

        public ApplyOpacityPreferenceCommand() : base("Apply Opacity", "Apply the Opacity preference to selected entities")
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
            // Only part occurrences are changed; other selected component occurrences are filtered
            // out.
            var selectedParts = CurrentSelection.GetComponentOccurrences().OfType<ICadPartOccurrence>();

            foreach (var occurrence in selectedParts)
            {
                // An existing override keeps its RGB; without one, the part's dominant color is
                // the starting point.
                var newOverrideColor = (occurrence.ViewOverrideColor) ?? occurrence.ReferencedPart.DominantColor;

                // The hotkey value is treated as a percentage: a value of 40 gives an alpha of
                // 0.4.
                occurrence.ViewOverrideColor = new Framework.Utility.Math.Color4f(newOverrideColor.R, newOverrideColor.G, newOverrideColor.B, (m_RenderControl.HotkeyOpacity / 100d));

                occurrence.NotifyObservers(null, DocUpdateType.Visible);
            }

            // Raised once after the loop rather than once per occurrence.
            m_RenderControl.FireViewColorDirty();
        }

        protected override void OnSelectionChanged()
        {
            CanExecute = CadProduct != null && CurrentSelection.IsAnyComponentOccurrenceSelected;
        }
    }
}
