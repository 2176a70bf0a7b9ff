/*
 * Base for refresh commands. It enables only when a project document and recipe exist and the
 * subclass agrees, and after a replay it turns the script output status into user dialogs. Each
 * problem is sorted by classification into warnings, abort items or errors. Abort items are
 * discarded from the script unless the refresh aborted, and warnings are repaired only with the
 * user's consent. The return value tells the caller whether the script changed.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility;
using System.Globalization;
using System.Linq;
using System.Text;



namespace Selmevex.Core.Workstation.LegacyCommands
{
    public abstract class Refresher : ProjectSaver
    {
        protected Refresher(string displayText, string detailedDisplayText) : base(displayText, detailedDisplayText)
        {
        }
        protected override void EvaluateCanExecute()
        {
            // The short-circuit order lets subclass rules dereference Recipe without a null check.
            CanExecute = projectDoc != null && Recipe != null && 
                         OnEvaluateCanExecute();
        }
        protected abstract bool OnEvaluateCanExecute();

        protected bool HandleRefreshErrorsAndWarnings(
            IUserInputService userInputService, IScriptOutputArgs replayStatus)
        {
            // A successful replay with no error entries shows nothing and reports no change.
            if (replayStatus.Success && replayStatus.Errors.Count == 0)
            {
                return false;
            }

            var warningsDisplayString = new StringBuilder();
            var abortWarningDisplayString = new StringBuilder();
            var errorsDisplayString = new StringBuilder();

            bool refreshWasAborted = false;
            bool projectUpdated = false;

            foreach (var outputArg in replayStatus.Errors)
            {
                foreach (var problem in outputArg.ProblemArguments)
                {
                    StringBuilder builder;
                    // PROBLEM_ERROR goes to the repairable warnings, ABORT_ERROR to the abort
                    // list, and any other classification to plain errors.
                    switch (problem.ErrorCode)
                    {
                        case ECommandErrorClassification.PROBLEM_ERROR:
                            builder = warningsDisplayString;
                            break;
                        case ECommandErrorClassification.ABORT_ERROR:
                            builder = abortWarningDisplayString;
                            break;
                        default:
                            builder = errorsDisplayString;
                            break;
                    }
                    builder.AppendFormat(CultureInfo.InvariantCulture,
                        "Action Type:  '{0}';     Target:  '{1}'\r\n\r\n{2}\r\n\r\n",
                        CadCommandNames.GetUserFriendlyActionNameFromCommandName(problem.CommandName),
                        problem.TargetName,
                        problem.ErrorMessage);
                }
                // An aborting output arg adds this text even when none of its problems were
                // ABORT_ERROR, so the abort branch below can run with only this suffix.
                if (outputArg.Abort)
                {
                    refreshWasAborted = true;
                    abortWarningDisplayString.Append("... refresh aborted");
                }
            }
            if (abortWarningDisplayString.Length > 0)
            {
                if (refreshWasAborted)
                {
                    userInputService.ShowErrorMessage(
                        abortWarningDisplayString.ToString(),
                        "Refresh Warnings (Aborted)");
                }
                else
                {
                    // When the refresh was not aborted, abort-classified commands are discarded
                    // from the script and the user is informed, which counts as an update.
                    var keep = DiscardAbortErrorsFromScript(replayStatus);

                    projectUpdated = true;

                    userInputService.DiscardProjectErrorsMessage(
                        abortWarningDisplayString.ToString(),
                        keep);
                }
            }
            // The repair runs only when the user accepts. For example, one PROBLEM_ERROR with no
            // abort gives a single warnings prompt, and accepting makes the method return true.
            if (warningsDisplayString.Length > 0 &&
                userInputService.ShouldRepairProjectWarnings(
                    warningsDisplayString.ToString()))
            {
                Recipe.RepairWarningsInScript(replayStatus, CadDocument);
                projectUpdated = true;
            }
            if (errorsDisplayString.Length > 0)
            {
                userInputService.ShowErrorMessage(
                    errorsDisplayString.ToString());
            }
            // A failure with no problem arguments leaves all three texts empty, so the status's
            // own ErrorMessage is shown instead.
            if (abortWarningDisplayString.Length == 0 &&
                warningsDisplayString.Length == 0 && errorsDisplayString.Length == 0)
            {
                userInputService.ShowErrorMessage(replayStatus.ErrorMessage);
            }

            return projectUpdated;
        }

        private ECommandsDiscarded DiscardAbortErrorsFromScript(IScriptOutputArgs replayStatus)
        {
            return Recipe.DiscardErrorClassificationFromScript(replayStatus, ECommandErrorClassification.ABORT_ERROR);
        }
    }
}
