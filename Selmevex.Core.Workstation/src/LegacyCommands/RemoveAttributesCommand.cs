/*
 * Removes an attribute data connector's settings from the recipe, after checking that none of its
 * attributes are used elsewhere and asking the user to confirm.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using System.Collections.Generic;



namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class RemoveAttributesCommand : DynamicObjectModelManipulator
    {
        public override string CommandName
        {
            get { return "RemoveAttributes"; }
        }
        public RemoveAttributesCommand()
            : base("Remove Attributes", "Removes all attributes provided by the selected attribute data connector.")
        {
        }

        protected override void EvaluateCanExecute()
        {
            if (null == recipe)
            {
                CanExecute = false;
                return;
            }

            // Enabled only when the recipe argument at existingActionId implements
            // IAddAttributesCmdArgs; any other type, or a null result, disables.
            if (recipe.GetCommandArgByActionId(existingActionId) is IAddAttributesCmdArgs settings)
            {
                CanExecute = true;
            }
            else
            {
                CanExecute = false;
            }
        }

        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            List<AttributeUsage> externalAttributeUsagesThatAreProvidedByTheSelectedConnector =
                GetExternalAttributeUsagesThatAreProvidedByTheSelectedConnector();
            // Any usage blocks removal: the conflicts are shown and false is returned without
            // asking the confirmation question.
            if (externalAttributeUsagesThatAreProvidedByTheSelectedConnector.Count > 0)
            {
                userInputService.ShowAttributeConflicts("The selected data connector cannot be removed from the project because some of its attributes are in use.", externalAttributeUsagesThatAreProvidedByTheSelectedConnector);
                return false;
            }

            // With no conflicts, the user's yes/no answer becomes the result of this pre-check.
            return userInputService.AskYesNoQuestion("Remove this data connector and all contained attributes from the project?", "Remove?", true);
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // The removal itself is done by the inherited helper.
            RemoveExistingSettingsFromRecipe(true);
        }
        
    }



}
