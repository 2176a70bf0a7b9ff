/*
 * Splits an existing inspection characteristic identified by the Guid passed as the command
 * parameter. It hands InspectionPlanningHelpers the record's first GDT occurrence association,
 * inspection class, key-characteristic flag and requirement text. Only the inspection-planning
 * argument is then regenerated.
 */
using System;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Fingerprints;

namespace Selmevex.Core.Workstation.LegacyCommands {
    public class SplitInspectionCharacteristicCommand : InspectionCharacteristicCommand {

        public override string CommandName {
            get { return "SplitInspectionCharacteristic"; }
        }

        public SplitInspectionCharacteristicCommand() : base("Split Inspection Characteristic", "Split Inspection Characteristic") {
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter) {
            // Two progress items: the split itself and the regeneration of the inspection-planning
            // argument.
            progressTracker.Init(2);
            progressTracker.SetStatus("Splitting characteristic...");
            var innerTracker = progressTracker.CreateSubtracker();
            
            // commandParameter must be a boxed Guid; the cast throws otherwise.
            EvaluatedInspectionPlanningRecord record = Product.InspectionPlanning.GetCharacteristicById((Guid)commandParameter);

            // Only GDT occurrence associations are kept, each with line index -1. FirstOrDefault
            // below passes the first one, or null when the record has none.
            var associations = record.Associations.OfType<ICadGdtOccurrence>().Select(a => new InspectionPlanningGdtOccurrenceAssociation(a, -1));
            
            IInspectionPlanningCmdArgs cmdargs = recipe.GetInspectionPlanningCmdArgs(true);
            var cameraSettings = renderView.CameraSettings;
            InspectionPlanningHelpers.SplitInspectionCharacteristic(Product, associations.FirstOrDefault(), innerTracker, cameraSettings, cmdargs, record.Id, record.Details.InspectionClass, record.Details.IsKeyCharacteristic, record.Details.RequirementText);

            progressTracker.FinishedItem();
            recipe.RegenerateSingleArg(cmdargs.ActionId, progressTracker.CreateSubtracker());
            progressTracker.FinishedItem();
            IsProjectSaved = false;
        }
    }
}
