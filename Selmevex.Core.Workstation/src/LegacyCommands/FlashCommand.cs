/*
 * Sets the flashing flag on selected part occurrences to the state fixed at construction, so one
 * class serves both the apply and the clear command. The same state goes to the renderer together
 * with the parts' ids. Display texts follow that state. The command is enabled when some selected
 * part occurrence is not already in it.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using System.Linq;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    /// <summary>
    /// Used to apply or clear flashing on selected entities in the current selection set.
    /// </summary>
    public class FlashCommand : SelectedEntityWatcher
    {
        public override string CommandName => "Flash";
        private ICoreRenderer m_RenderControl;
        private bool m_TargetState;

        public FlashCommand(bool targetState) : base("Flash", "Specify Flash")
        {
            m_TargetState = targetState;
            DisplayText = targetState ? "Apply Flash" : "Clear Flash";
            DetailedDisplayText = targetState
                                      ? "Apply flashing visual to selected entities"
                                      : "Clear flashing visual applied to selected entities";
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
            // This is a deferred query that is enumerated twice below, and each pass reads the
            // current selection.
            var selectedParts = CurrentSelection.GetComponentOccurrences().OfType<ICadPartOccurrence>();

            foreach (var occurrence in selectedParts)
            {
                occurrence.ViewFlashing = m_TargetState;
            }

            // The renderer receives all ids as one list, after the flags are set on the
            // occurrences themselves.
            m_RenderControl.SetFlashing(selectedParts.Select(c => c.Id).ToList(), m_TargetState);

            m_RenderControl.FireViewColorDirty();
        }

        protected override void OnSelectionChanged()
        {
            // Stops at the first part whose flag differs from the target; with no part selected,
            // or every part already in the target state, CanExecute ends false.
            foreach (var occurrence in CurrentSelection.GetComponentOccurrences().OfType<ICadPartOccurrence>())
            {
                if (occurrence.ViewFlashing != m_TargetState)
                {
                    CanExecute = true;

                    return;
                }
            }

            CanExecute = false;
        }
    }
}
