/*
 * Renames the query selected in the tree by writing its recipe entry back with the new name, the
 * current query settings and the CAD product. Enabled only while the selected entry is a query
 * whose stored name differs from the requested one.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Utility;



namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class RenameQueryCommand : QuerySaver
    {
        public RenameQueryCommand()
            : base("Rename Query", "Updates the name of an existing query in the recipe.")
        {
        }

        public override string CommandName
        {
            get { return "RenameQuery"; }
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
                // A new name re-runs the enable check, because the rule compares against it.
                EvaluateCanExecute();
            }
        }
        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            recipe.UpdateQuery(selection.SelectedQueryId, _newName, query.DeepCopy(), CadProduct, progressTracker.CreateSubtracker());
        }
        protected override bool OnEvaluateCanExecute()
        {

            var id = selection.SelectedQueryId;

            if (recipe.GetCommandArgByActionId(id) is IQueryCmdArgs queryArg)
            {
                // Ordinal string comparison: stored "Q1" with requested "Q1" gives false, while
                // requested "Q2" gives true.
                return queryArg.Name != _newName;
            }
            return false;
        }
        
    }
}
