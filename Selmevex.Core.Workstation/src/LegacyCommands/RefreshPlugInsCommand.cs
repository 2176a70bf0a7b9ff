/*
 * Asks the injected recipe to refresh its plug-in actions, preferably asynchronously, and
 * afterwards reports any failure through the user input service. OnExecute stores the refresh
 * result in a field that OnPostExecute reads, so the two must run in that order. Script execution
 * and argument creation are rejected with NotSupportedException.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class RefreshPlugInsCommand : CoreCommand
    {
        private IScriptOutputArgs m_ScriptOutputArgs;
        private ICadScriptDocument m_Recipe;

        public RefreshPlugInsCommand() : base("Refresh PlugIns", "")
        {
            // Always enabled, because it depends on no selection.
            CanExecute = true;
        }

        public override string CommandName => "RefreshPlugIns";

        [CoreCommandParameter("Recipe", "Recipe")]
        public ICadScriptDocument Recipe
        {
            // The getter is private: the recipe is written by parameter injection and read by
            // OnExecute.
            private get
            {
                return m_Recipe;
            }

            set
            {
                m_Recipe = value;
            }
        }

        public override ExecutionType PreferredExecutionMode
        {
            get { return ExecutionType.Asynchronous; }
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, System.Collections.Generic.IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            throw new System.NotSupportedException();
        }

        public override ICommandArgs CreateCommandArgs()
        {
            throw new System.NotSupportedException();
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            m_ScriptOutputArgs = Recipe.RefreshPlugInActions(progressTracker);
        }

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            // Only a failed result shows its error message; success is silent.
            if (!m_ScriptOutputArgs.Success)
            {
                userInputService.ShowErrorMessage(m_ScriptOutputArgs.ErrorMessage);
            }
        }
    }
}
