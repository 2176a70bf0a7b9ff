/*
 * Moves one query relative to another in the recipe's priority order, using source and target
 * query ids set as command parameters. It is enabled from construction, and nothing in this class
 * disables it. Each parameter is simply stored until execution. After the reorder call returns,
 * the project is flagged as not saved.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Generic;



namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class ReorderQueriesCommand : CoreCommand
    {
        private int sourceId;
        private int targetId;
        private ICadScriptDocument recipe;
        private bool _isProjectSaved;
        public override string CommandName
        {
            get { return "ReorderQueries"; }
        }
        [CoreCommandParameter("SourceId", "SourceQueryId")]
        public int SourceIdParameter
        {
            private get { return sourceId; }
            set { sourceId = value; }
        }
        public override ExecutionType PreferredExecutionMode
        {
            get { return ExecutionType.AsyncSafe; }
        }
        [CoreCommandParameter("TargetId", "TargetQueryId")]
        public int TargetIdParameter
        {
            private get { return targetId; }
            set { targetId = value; }
        }
        [CoreCommandParameter("Recipe", "Recipe")]
        public ICadScriptDocument RecipeParameter
        {
            private get { return recipe; }
            set { recipe = value; }
        }
        [CoreCommandParameter("IsProjectSaved", "IsProjectSaved")]
        public bool IsProjectSaved
        {
            get
            {
                return _isProjectSaved;

            }
            set
            {
                _isProjectSaved = value;
            }
        }
        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // The ids are passed on as set; the recipe does the actual reordering, given the
            // current CAD product looked up through the factory.
            RecipeParameter.ReorderQueries(SourceIdParameter, TargetIdParameter, CadProduct, progressTracker);
            // Set after the reorder call, so if that call throws the flag stays as it was.
            IsProjectSaved = false;
        }
        public ReorderQueriesCommand() : 
            base("Reorder Queries", "Changes the priority of 2 queries")
        {
            // Always executable; no parameter setter re-evaluates CanExecute.
            this.CanExecute = true;
        }
        public override ICommandArgs CreateCommandArgs()
        {
            throw new NotImplementedException();
        }
        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker,
            bool refreshErrorChecking = true)
        {
            throw new NotImplementedException();
        }
        ICadProduct CadProduct
        {
            get
            {
                // Fetched on each access; null when the factory returns no CAD document, and that
                // null is passed on to ReorderQueries.
                var cadDocument = CoreToolkitFactory.Instance.GetCadDocument();

                return cadDocument?.GetProduct();
            }
        }
    }
}
