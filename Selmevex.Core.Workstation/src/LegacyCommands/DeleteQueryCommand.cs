/*
 * Deletes one query from a recipe once the user confirms it. The query id and recipe arrive
 * through the attributed parameter setters. OnPreExecute resolves the id to a query argument in
 * the recipe and asks a yes/no question, and OnExecute removes the query against the current CAD
 * product and clears the saved flag. The recipe must be set before OnPreExecute runs, because the
 * lookup dereferences it without a null check.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class DeleteQueryCommand : CoreCommand
    {
        private ICadScriptDocument recipe;
        private int contextQueryId;
        private bool isProjectSaved;

        public override string CommandName => "DeleteQuery";

        public DeleteQueryCommand()
            : base("Delete Query", "Delete Query")
        {
            // Nothing re-evaluates CanExecute, so the command stays enabled even when no query is
            // chosen; OnPreExecute is where a missing query is turned away.
            CanExecute = true;
        }

        public override ExecutionType PreferredExecutionMode { get { return ExecutionType.Sequential; } }

        #region Command Parameters

        [CoreCommandParameter("QueryId", "ContextQueryId")]
        public int ContextQueryIdParameter
        {
            set
            {
                contextQueryId = value;
            }
        }

        [CoreCommandParameter("Recipe", "Recipe")]
        public ICadScriptDocument RecipeParameter
        {
            set
            {
                recipe = value;
            }
        }

        [CoreCommandParameter("IsProjectSaved", "IsProjectSaved")]
        public bool IsProjectSaved
        {
            get
            {
                return isProjectSaved;
            }
            set { isProjectSaved = value; }
        }

        #endregion Command Parameters

        private ICadProduct cadProduct
        {
            get
            {
                return CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();
            }
        }

        /// <summary>
        /// Looked up again on every access, so OnPreExecute queries the recipe twice; yields null
        /// when the id matches no argument or an argument that is not a query.
        /// </summary>
        private IQueryCmdArgs selectedQuery
        {
            get { return recipe.GetCommandArgByActionId(contextQueryId) as IQueryCmdArgs; }
        }

        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            if (selectedQuery == null)
            {
                return false;
            }

            // The user's answer becomes the pre-execute result directly.
            return userInputService.AskYesNoQuestion($"Are you sure you want to delete query '{selectedQuery.Name}'?", "Delete Query?", true);
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // cadProduct is null when no CAD document is open, and it is passed on as is.
            recipe.RemoveQuery(contextQueryId, cadProduct, progressTracker);
            // Goes through the parameter property, marking the project as having unsaved changes.
            IsProjectSaved = false;
        }
    }
}
