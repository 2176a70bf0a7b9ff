/*
 * Deletes the whole inspection plan after asking the user to confirm. The confirmation text
 * depends on whether any recipe query carries an inspection-planning action. Tree updates are
 * paused when the user confirms and resumed after execution. Execution takes one of two paths. If
 * the recipe holds inspection planning arguments, it removes each user-defined characteristic and
 * regenerates. Otherwise it reverts the inspection-planning actions inside every query.
 */
namespace Selmevex.Core.Workstation.LegacyCommands
{
    using System.Linq;

    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Documents.Script.CommandArgs;
    using Selmevex.Core.Framework.Logging.Documents;
    using Selmevex.Core.Framework.Toolkits;
    using Selmevex.Core.Framework.Utility;

    /// <summary>
    /// Command used to clear the entire inspection plan while in Inspection Mode.
    /// </summary>
    public class ClearInspectionPlanCommand : InspectionCharacteristicCommand
    {
        public override string CommandName
        {
            get { return "ClearInspectionPlan"; }
        }

        #region Constructors

        public ClearInspectionPlanCommand()
            : base("Clear Inspection Plan", "Deletes all inspection characteristics.")
        {
        }

        #endregion

        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            bool askIfSure;

            // This check decides only which prompt wording to show. The execute step chooses its
            // own path from the presence of planning arguments.
            bool hasQueries = recipe.Queries.Any(c => c.HasAction(ECadCommandType.InspectionPlanningCmd));

            if (hasQueries)
            {
                askIfSure = userInputService.AskYesNoQuestion("This recipe uses query automation to generate the Inspection Plan. To clear the Inspection Plan, you need to remove the Inspection Plan action from all queries. Select yes to remove these actions now.", "Remove Inspection Plan actions?", false);
            }
            else
            {
                askIfSure = userInputService.AskYesNoQuestion("Are you sure you want to clear the entire Inspection Plan?", "Delete all inspection characteristics?", false);
            }

            // Pausing the tree here, before any removal, avoids a refresh for every deleted
            // characteristic. Updates resume in OnPostExecute.
            if (askIfSure)
            {
                treeControl.PauseUpdates();
            }

            return askIfSure;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            IInspectionPlanningCmdArgs inspectionPlanningCmdArgs = recipe.GetInspectionPlanningCmdArgs(false);
            if (inspectionPlanningCmdArgs != null)
            {
                // The ids are copied to an array first, so removing characteristics cannot alter
                // the sequence being iterated.
                foreach (var characId in inspectionPlanningCmdArgs.UserDefinedInspectionPlan.Select(c => c.Id).ToArray())
                {
                    // legacy inspection plan deletion
                    inspectionPlanningCmdArgs.RemoveCharacteristic(characId);
                }
                // regenerate
                recipe.RegenerateSingleArg(inspectionPlanningCmdArgs.ActionId, progressTracker.CreateSubtracker());
                // clean up any inspection plan arguments that are not in the plan now that it's been regenerated
                recipe.RemoveInspectionPlanningCmdArgs(new ProgressTracker());
                // Both this branch and the query revert branch mark the project unsaved.
                IsProjectSaved = false;
            }
            else
            {
                // find all queries with inspection plan actions
                IQueryCmdArgs[] queryArgs = recipe.Queries.Where(c => c.HasAction(ECadCommandType.InspectionPlanningCmd)).ToArray();

                // The tracker is sized to one item per query, and each query's revert reports
                // through its own subtracker.
                progressTracker.Init(queryArgs.Length);

                foreach (IQueryCmdArgs queryArg in queryArgs)
                {
                    recipe.RevertContainedQueryActions(queryArg.ActionId, Product, ECadCommandType.InspectionPlanningCmd,
                        progressTracker.CreateSubtracker());
                    progressTracker.FinishedItem();
                }

                IsProjectSaved = false;
            }
        }

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            // Pairs with the PauseUpdates issued in OnPreExecute after confirmation.
            treeControl.ResumeUpdates();
        }
    }
}
