/*
 * Regenerates export actions in the recipe, either all of them or one selected action, after
 * flushing cached documents when the cache is not in recipe-only mode. OnExecute keeps the script
 * output status in a field and OnPostExecute reads it, so the two must run in that order on the
 * same instance.
 */
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Manager;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;



namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class RefreshExportCommand : Refresher
    {
        private IScriptOutputArgs _refreshExportStatus;
        private int _selectedActionId;

        public RefreshExportCommand()
            : base("Refresh Export", "Rewrite export files")
        {
        }

        public override string CommandName => "RefreshExport";

        [CoreCommandParameter("SelectedExportActionId", "SelectedExportActionId")]
        public int SelectedExportActionIdParameter
        {
            set { _selectedActionId = value; }
        }
        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            progressTracker.SetStatus("Refreshing...");
            //Need to save/flush the cache here if it's not in recipe only mode.
            if(CoreCacheManager.Instance.GetCacheMode() != ECacheMode.RecipeOnly)
            {
                bool flushSuccess = CoreCacheManager.Instance.FlushCacheDocuments();
                // A failed flush is logged but does not stop the regeneration that follows.
                if(!flushSuccess)
                {
                    LoggingDocument.Instance.Log(LoggingLevel.ERROR, "error", "Error flushing cache documents during refresh export");
                }
            }
            // The value -1 selects every export command; any other value is taken as the action id
            // of a single argument to regenerate.
            if (_selectedActionId == -1)
            {
                _refreshExportStatus = Recipe.RegenerateScript(ECadCommandType.E_CCMD_EXPORT_OBJECT, ECadCommandType.E_CCMD_EXPORT_OBJECT, progressTracker.CreateSubtracker());
            }
            else
            {
                _refreshExportStatus = Recipe.RegenerateSingleArg(_selectedActionId, progressTracker.CreateSubtracker());
            }
        }
        protected override void OnPostExecute(IUserInputService userInputService)
        {
            // The project is marked unsaved only when handling the errors actually changed the
            // script.
            if (HandleRefreshErrorsAndWarnings(userInputService, _refreshExportStatus))
            {
                IsProjectSaved = false;
            }
        }
        protected override bool OnEvaluateCanExecute()
        {
            // Enabled only when the recipe holds at least one command named ExportCmd; the base
            // class calls this only once Recipe is known to be non-null.
            return Recipe.FindFirstCommandWithName("ExportCmd") != null;
        }
    }
}
