/*
 * Applies a sampling-plan generation action to the recipe query in the current selection, or
 * reverts it when the settings are null. Both the Settings setter and selection changes rerun
 * UpdateCanExecute, which enables the command only when a query is selected and the settings
 * differ from that query's existing action. If a manually created inspection plan exists, the user
 * is asked to confirm before execution, and execution removes that plan before touching the query.
 */
using Selmevex.Core.Framework;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class ApplyInspectionPlanGenerationToQueryCommand : SelectedEntityWatcher
    {
        private IGenerateInspectionCharacteristicCmdArgs _settings;
        public override string CommandName => "ApplyInspectionPlanGenerationToQuery";

        public ApplyInspectionPlanGenerationToQueryCommand()
            : base("Apply inspection action to query", "Apply inspection action to query")
        {
        }

        [CoreCommandParameter("UIInspectionPlanSettings", "InspectionPlanSettings")]
        public IGenerateInspectionCharacteristicCmdArgs Settings
        {
            set
            {
                _settings = value;
                UpdateCanExecute();
            }
        }

        public override ExecutionType PreferredExecutionMode => ExecutionType.TaskBasedAsync;

        protected override void OnSelectionChanged()
        {
            UpdateCanExecute();
        }

        private void UpdateCanExecute()
        {
            IQueryCmdArgs query = CurrentSelection.SelectedRecipeQuery;
            if (query == null)
            {
                CanExecute = false;
                return;
            }

            ICadCommandArgs currentSettings = query.GetActions(ECadCommandType.GenerateSamplingPlanOnQuery).FirstOrDefault();
            // Equals(object, object) treats two nulls as equal, so with no settings and no
            // existing action the command stays disabled. Null settings against an existing action
            // enable it, and running it then performs a revert.
            CanExecute = !Equals(_settings, currentSettings);
        }

        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            if (recipe.GetInspectionPlanningCmdArgs(false) == null)
            {
                return true;
            }

            // The user's answer is returned directly, so answering no fails the pre-execute check;
            // the default answer passed is false.
            return userInputService.AskYesNoQuestion("You have manually created an inspection plan. When you apply the inspection plan action to a query, it will clear your inspection plan and create a new one automatically. Are you sure you want to do this?", "Switch to query-based inspection plan?", false);
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            if (recipe.GetInspectionPlanningCmdArgs(false) != null)
            {
                // There are two progress steps: removing the manual plan, then updating the query.
                // Otherwise there is only the query update.
                progressTracker.Init(2);

                recipe.RemoveInspectionPlanningCmdArgs(progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }
            else
            {
                progressTracker.Init(1);
            }

            // Null settings mean the query's GenerateSamplingPlanOnQuery actions are reverted
            // instead of being replaced.
            if (_settings == null)
            {
                recipe.RevertContainedQueryActions(CurrentSelection.SelectedRecipeQuery.ActionId, CadProduct, ECadCommandType.GenerateSamplingPlanOnQuery, progressTracker.CreateSubtracker());
            }
            else
            {
                //Update the query by applying the action.
                recipe.ApplyOrUpdateActionsOnQuery(CurrentSelection.SelectedRecipeQuery, CadProduct, progressTracker.CreateSubtracker(), _settings);
            }
            progressTracker.FinishedItem();
            // Marks the project as having unsaved changes after either path.
            IsProjectSaved = false;
        }
    }
}
