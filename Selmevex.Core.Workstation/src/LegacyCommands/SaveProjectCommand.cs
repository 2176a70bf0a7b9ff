/*
 * Saves the current project in three steps. OnPreExecute chooses the target file, OnExecute writes
 * it through ProjectSaver.SaveProject, and OnPostExecute reports any error held in the stored
 * result. The target path and the save result are kept in fields between these steps, so the steps
 * share state and have to run in that order.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class SaveProjectCommand : ProjectSaver
    {
        public override string CommandName => "SaveProject";
        /// <summary>
        /// Protected so that subclasses such as SaveProjectAsCommand can set the target in their
        /// own OnPreExecute.
        /// </summary>
        protected string fileToSaveAs;
        private ICommandOutputArgs saveCommandOut;

        public SaveProjectCommand()
            : this("&Save Project", "Saves the current Core project file") { }

        protected SaveProjectCommand(string displayText, string detailedDisplayText)
            : base(displayText, detailedDisplayText) { }

        protected override void EvaluateCanExecute()
        {
            // Enabled only with a recipe and a product that reports it holds data.
            CanExecute = Recipe != null && CadProduct != null && CadProduct.HasAnyData;
        }

        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            fileToSaveAs = GetFileToSaveProjectAs(userInputService);

            // A null file name returns false, which ends the command before any save.
            return (fileToSaveAs != null);
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            saveCommandOut = SaveProject(fileToSaveAs, progressTracker);
        }

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            // Reads the result stored by OnExecute, so it relies on OnExecute having run first.
            HandlePossibleSaveError(saveCommandOut, userInputService);
        }
    }
}
