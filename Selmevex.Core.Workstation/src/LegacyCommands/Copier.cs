/*
 * Base for clipboard commands: each derived class picks a ClipboardOperation, and execution hands
 * the selected component occurrences to the clipboard info with that operation. A failure is
 * recorded in outputArgs during OnExecute and shown as an error message in OnPostExecute.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public abstract class Copier : SelectedEntityWatcher
    {
        #region Member Variables

        readonly ClipboardOperation clipboardOperation;
        CadTransformerClipboardInfo clipboardInfo;
        ICommandOutputArgs outputArgs = CoreCommandOutputArgs.SucceededArgs;
        

        #endregion

        protected Copier(string displayText, string detailedDisplayText, ClipboardOperation clipboardOperationType) :
            base(displayText, detailedDisplayText)
        {
            clipboardOperation = clipboardOperationType;
        }

        #region Public Properties

        [CoreCommandParameter("Clipboard", "Clipboard")]
        public CadTransformerClipboardInfo ClipboardParameter
        {
            // Only stores the value; CanExecute reflects it at the next selection change.
            set { clipboardInfo = value; }
        }

        protected override void OnSelectionChanged()
        {
            // Needs both a clipboard parameter and at least one selected component occurrence.
            CanExecute = (clipboardInfo != null && CurrentSelection.IsAnyComponentOccurrenceSelected);
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // Reset at the start of each run, before the clipboard call.
            outputArgs = CoreCommandOutputArgs.SucceededArgs;
            if (!clipboardInfo.AddToClipboard(clipboardOperation, CurrentSelection.GetComponentOccurrences()))
            {
                outputArgs.Success = false;
                outputArgs.ErrorMessage = "Could not add data to clipboard.";
            }
        }

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            if (!outputArgs.Success)
            {
                userInputService.ShowErrorMessage(outputArgs.ErrorMessage);
            }
        }

        #endregion
    }
}
