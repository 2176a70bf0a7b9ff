/*
 * Updates the annotation settings panel's view model from the current selection. Update reduces a
 * rich selection to one flag and sets it on AnnotationToolViewModel, whose change notification
 * drives the panel. Only the view model is used in the update.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Controllers;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Keeps the annotation settings panel in step with the selection.
    /// </summary>
    public class AnnotationController
    {
        private readonly IScriptDocument commandContainer;
        private readonly AnnotationToolViewModel viewModel;
        private readonly IBasicSelection selection;
        private readonly AppController appController;
        private readonly ViewSelection viewSelection;

        public AnnotationController(IScriptDocument commandContainer, AnnotationToolViewModel viewModel, IBasicSelection selection, AppController appController, ViewSelection viewSelection)
        {
            this.commandContainer = commandContainer;
            this.viewModel = viewModel;
            this.selection = selection;
            this.appController = appController;
            this.viewSelection = viewSelection;
        }

        /// <summary>
        /// Takes the selection into the panel; a hidden panel is left as it is.
        /// </summary>
        public void Update(IRichSelection richSelection, bool isPanelVisible)
        {
            // A hidden panel keeps its last flag, so Update has to run again once the panel is
            // shown for the flag to match the selection.
            if (!isPanelVisible)
            {
                return;
            }

            // Any one kind is enough: a selection holding only a GD&T occurrence gives true. The
            // setter notifies only when the value changes.
            viewModel.HasAnnotationSelection = richSelection.IsAnyGdtOccurrenceSelected
                || richSelection.IsAnyAnnotation3DOccurrenceSelected
                || richSelection.IsAnyOverlayTextBoxOccurrenceSelected;
        }
    }
}
