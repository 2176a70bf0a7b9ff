/*
 * Command that captures the current 3D view state into the selected user-created view, enabled
 * only for a valid, dirty view the product knows. OnPreExecute rejects collapsed-assembly targets
 * and writes the view data into the recipe's view. OnExecute then regenerates the views section of
 * the script, clears the dirty flag, refreshes queries when one reacts to added views and
 * refreshes plug-in actions. OnPostExecute reports a failed plug-in refresh.
 */
using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class UpdateViewCommand : ViewManipulator
    {
        readonly ViewFactory viewFactory = new ViewFactory();
        /// <summary>
        /// Result of the plug-in refresh, read by OnPostExecute; null when execution did not reach
        /// that step.
        /// </summary>
        private IScriptOutputArgs scriptOutputArgs;

        private ITreeObjectProvider treeObjectProvider;

        /// <summary>
        /// Execution is requested off the calling thread; the view data itself is written earlier,
        /// in OnPreExecute.
        /// </summary>
        public override ExecutionType PreferredExecutionMode => ExecutionType.OffThread;

        public override string CommandName => "UpdateView";

        private IBasicSelection coreSelection;

        public UpdateViewCommand() : base("Capture", "Updates a view to match the current 3D view settings.")
        {
        }

        [CoreCommandParameter("TreeObjectProvider", "TreeObjectProvider")]
        public ITreeObjectProvider TreeObjectProviderParameter { set => treeObjectProvider = value; }
        [CoreCommandParameter("Selection", "CoreSelectionList")]
        public IBasicSelection Selection { set => coreSelection = value; }

        protected override bool OnEvaluateCanExecute()
        {
          return viewSelection.ViewId != ViewId.InvalidId && viewSelection.IsViewDirty && CadProduct.GetUserCreatedViewById(viewSelection.ViewId) != null;
        }

        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
          // Cleared first so a result left from an earlier run is not reported if this run stops
          // early.
          scriptOutputArgs = null;
          var result = viewFactory.CheckIfCurrentViewCanBeCaptured(renderControl, treeObjectProvider, CadDocument, recipe);

          if (result == ViewFactory.Error.CannotTargetEntitiesUnderCollapsedAssembly)
          {
            userInputService.ShowErrorMessage("Entities under collapsed assemblies cannot be used in views or animations. If you un-collapse the assembly, you will be able to target those entities individually.",
                "Cannot use entities under collapsed assemblies");
            return false;
          }


          var namedView = recipe.GetViewById(viewSelection.ViewId);
          viewFactory.AddViewInformation(namedView, renderControl, treeObjectProvider, CadDocument, true, true, coreSelection, true, true, true, true, recipe);
          return true;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
          var refreshQueries = recipe.Queries.Any(q => q.HasAction(ECadCommandType.CAD_COMMAND_ADD_VIEW));

          // Two steps always run (views and plug-in actions); a query refresh adds a third, giving
          // 3 when any query has the add-view action.
          int progressTrackerCount = 2;
          if (refreshQueries)
          {
            progressTrackerCount++;
          }

          progressTracker.Init(progressTrackerCount);

          recipe.RegenerateScript(ECadCommandType.CAD_COMMAND_VIEWS, ECadCommandType.CAD_COMMAND_VIEWS, progressTracker.CreateSubtracker());
          progressTracker.FinishedItem();

          // Cleared only after the script regenerates, so a regeneration that throws leaves the
          // view marked dirty.
          viewSelection.IsViewDirty = false;

          if (refreshQueries)
          {
            recipe.RefreshQueries(CadProduct, progressTracker.CreateSubtracker(), true);
            progressTracker.FinishedItem();
          }

          scriptOutputArgs = recipe.RefreshPlugInActions(progressTracker.CreateSubtracker());
          progressTracker.FinishedItem();
        }

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            base.OnPostExecute(userInputService);

            // Only a failed plug-in refresh shows an error; a null result shows nothing.
            if (scriptOutputArgs != null && !scriptOutputArgs.Success)
            {
              userInputService.ShowErrorMessage(scriptOutputArgs.ErrorMessage);
            }
        }
    }
}
