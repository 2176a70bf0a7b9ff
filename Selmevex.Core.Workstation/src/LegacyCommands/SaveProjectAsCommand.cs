/*
 * Save command variant that always asks the user for a new file name, replacing the target choice
 * made by SaveProjectCommand.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class SaveProjectAsCommand : SaveProjectCommand
    {
        public override string CommandName => "SaveProjectAs";

        public SaveProjectAsCommand()
            : base("Save Project &As...", "Saves the Core project file as a new file")
        {
        }

        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            fileToSaveAs = userInputService.GetFileNameForSaveAs(null);

            // A null name from the dialog returns false and ends the command before OnExecute
            // saves to fileToSaveAs.
            return (fileToSaveAs != null);
        }
    }
}
