/*
 * Command that flips the default flag on the context view and clears it on every other recipe
 * view, so at most one view is default afterwards, then regenerates the views section of the
 * script. Its label reads Clear Default or Set as Default to match the context view's current
 * flag.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class ToggleViewAsDefaultCommand : ViewManipulator
    {
        private const string SET_AS_DEFAULT_TEXT = "Set as Default";
        public override string CommandName => "ToggleViewAsDefault";

        public ToggleViewAsDefaultCommand() : base(SET_AS_DEFAULT_TEXT, "Toggles the selected view as the default view.") { }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            foreach (var view in recipe.Views)
            {
                // Example: views A (default) and B. With context B, B becomes default and A is
                // cleared; with context A, A is cleared and no view stays default.
                if (view.ViewId == contextView)
                {
                    view.IsDefault = !view.IsDefault;
                }
                else
                {
                    view.IsDefault = false;
                }
            }
          recipe.RegenerateScriptWithoutFullRefreshErrorCheck(ECadCommandType.CAD_COMMAND_VIEWS, ECadCommandType.CAD_COMMAND_VIEWS, progressTracker.CreateSubtracker());
        }

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            userInputService.HandlePostToolApply(CoreScriptOutputArgs.SucceededArgs, false);
        }

        protected override bool OnEvaluateCanExecute()
        {
            if (contextView == ViewId.InvalidId)
            {
                return false;
            }

            var view = recipe.GetViewById(contextView);
            if (view == null)
            {
                return false;
            }

            DisplayText = view.IsDefault ? "Clear Default" : SET_AS_DEFAULT_TEXT;
            return true;
        }
    }
}
