/*
 * Replaces the stored definition of the selected query with the current settings, keeping tree
 * updates paused while the recipe changes. Enabled only when the selected entry is a query whose
 * stored definition does not equal the current settings.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Utility;



namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class UpdateQueryCommand : QuerySaver
    {
        public UpdateQueryCommand()
            : base("Update Query", "Updates an existing query in the recipe.")
        {
        }

        public override string CommandName
        {
            get { return "UpdateQuery"; }
        }
        private string _newName;
        public override ExecutionType PreferredExecutionMode
        {
            get { return ExecutionType.AsyncSafe; }
        }
        [CoreCommandParameter("QueryName", "QueryName")]
        public string QueryNameParameter
        {
            set
            {
                _newName = value;
                EvaluateCanExecute();
            }
        }
        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // Pause and resume bracket the recipe update, so the tree is held from updating while
            // it runs.
            treeObjectProvider.PauseTreeUpdates();
            recipe.UpdateQuery(selection.SelectedQueryId, _newName, query.DeepCopy(), CadProduct, progressTracker.CreateSubtracker());
            treeObjectProvider.ResumeTreeUpdates();
        }
        protected override bool OnEvaluateCanExecute()
        {
            var id = selection.SelectedQueryId;

            if (recipe.GetCommandArgByActionId(id) is IQueryCmdArgs queryArg)
            {
                // Uses object.Equals, so the result depends on the equality the query type
                // defines; the requested name plays no part here.
                return !Equals(queryArg.Query, query);
            }

            return false;
        }
    }
}
