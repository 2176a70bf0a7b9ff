/*
 * Turns the current selection into a new inspection characteristic in the recipe's
 * inspection-planning arguments, then regenerates only that argument. Execution stores the new
 * characteristic's id in the inherited field behind CreatedInspectionCharacteristicId. It also
 * sets outsideViews, which OnPostExecute reads to warn the user, so OnExecute must run before
 * OnPostExecute.
 */
using System;
using System.Linq;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.Commands;

namespace Selmevex.Core.Workstation.LegacyCommands {
    public class AddInspectionCharacteristicCommand : InspectionCharacteristicCommand {
        /// <summary>
        /// Filled through the out parameter of AddInspectionCharacteristic during OnExecute; true
        /// makes OnPostExecute show an error before reporting success.
        /// </summary>
        bool outsideViews;

        public override string CommandName {
            get { return "AddInspectionCharacteristic"; }
        }

        public AddInspectionCharacteristicCommand() : base("Add Inspection Characteristic", "Add Inspection Characteristic") {
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter) {
            // Each selected occurrence starts with line index -1; only the multi-line branch below
            // builds per-line associations with indexes 0 and up.
            var selectedGdts = CurrentSelection.GetSelectedNonBalloonGdtOccurrences().Select(a => new InspectionPlanningGdtOccurrenceAssociation(a, -1)).ToArray();
            var additionalAssociations = InspectionPlanningHelpers.GetAdditionalNonGdtSelectedAssociationFingerprints(CurrentSelection).Select(a => new InspectionPlanningRecordAssociation(a)).ToArray();

            IInspectionPlanningCmdArgs inspectionCommand = recipe.GetInspectionPlanningCmdArgs(true);
            // Reset so a value from an earlier run is never passed as the target id of the first
            // addition.
            createdInspectionCharacteristicIdParameter = Guid.Empty;
 
            // A single multi-line GDT that is not parameterized text is added one line at a time.
            // For a three-line GDT, iteration 0 passes Guid.Empty and its returned id is kept.
            // Iterations 1 and 2 pass that id, so every later line goes to the characteristic the
            // first line created.
            if (selectedGdts.Length == 1 && selectedGdts[0].GdtOccurrence.Gdt.NumberOfLines > 1 && selectedGdts[0].GdtOccurrence.Gdt.GdtType != Selmevex.Core.Framework.Documents.GdtType.ParameterizedText) {
                for (int i = 0; i < selectedGdts[0].GdtOccurrence.Gdt.NumberOfLines; i++) {
                    InspectionPlanningGdtOccurrenceAssociation selectedGdt = new InspectionPlanningGdtOccurrenceAssociation(selectedGdts[0].GdtOccurrence, i);
                    var tmpId = InspectionPlanningHelpers.AddInspectionCharacteristic(createdInspectionCharacteristicIdParameter, selectedGdt, additionalAssociations,
                        Product, out outsideViews, renderView.CameraSettings, inspectionCommand, null, false, null);
                    if (i == 0)
                        createdInspectionCharacteristicIdParameter = tmpId;
                }
            }
            else {
                // Any other selection becomes one characteristic from the first selected GDT plus
                // the non-GDT associations; with no GDT selected, FirstOrDefault passes null.
                createdInspectionCharacteristicIdParameter = InspectionPlanningHelpers.AddInspectionCharacteristic(Guid.Empty, selectedGdts.FirstOrDefault(), additionalAssociations,
                    Product, out outsideViews, renderView.CameraSettings, inspectionCommand, null, false, null);
            }

            // Only the inspection-planning argument is regenerated, not the whole script.
            recipe.RegenerateSingleArg(inspectionCommand.ActionId, progressTracker);

            IsProjectSaved = false;
        }

        protected override void OnPostExecute(IUserInputService userInputService) {
            if (outsideViews) {
                // The gdts are likely in the label filter, which in this case we don't want filtering since the balloons need to exist in the show views.
                userInputService.ShowErrorMessage("The selected gdt occurrence(s) are not shown in any view.", "Cannot add image.");
            }
            userInputService.HandlePostToolApply(CoreScriptOutputArgs.SucceededArgs);
        }
    }
}
