using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
  /// <summary>
  /// Performs modification of the recipe by adding actions related to attribute dat
  /// </summary>
  public class AddUpdateAttributesInRecipeCommand : DynamicObjectModelManipulator
  {
    public override string CommandName => "AddUpdateAttributesInRecipe";

    public AddUpdateAttributesInRecipeCommand()
      : base("Add attributes to recipe","Adds the current attribute settings to the recipe")
    {
    }

    protected override void EvaluateCanExecute()
    {
      //Requires an active recipe, the uiAttributeSettings and the uiAttributeSettings to have attribute data
      //The uiAttributeSettings must have a selected data connector
      CanExecute = recipe != null && 
                   uiAttributeSettings != null &&
                   uiAttributeSettings.DataConnectorId != AttributeDataConnectorId.InvalidId &&
                   uiAttributeSettings.AttributeRecords.Count>0;
    }

    
    /// <summary>
    /// Ensures that the attributes will not be removed from the project if they are currently being used.
    /// Returns true if attribute is safe to be removed to perform modifications from the recipe.
    /// False if not
    /// </summary>
    protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
    {
      // Attributes that the UI settings would drop, checked against usages elsewhere in the
      // project that the selected connector provides.
      IEnumerable<DynamicObjectTypeAttributeIdTuple> attributesRemovedFromUI = GetAttributesToBeRemoved();
      List<AttributeUsage> externalAttributeUsages = GetExternalAttributeUsagesThatAreProvidedByTheSelectedConnector(); 

      List<AttributeUsage> attributesInUse = new List<AttributeUsage>();
      foreach (DynamicObjectTypeAttributeIdTuple eachAttributesInUse in attributesRemovedFromUI)
      {
        // Several usages can share one attribute, so every matching usage is collected to report
        // all conflicts at once.
        attributesInUse.AddRange(externalAttributeUsages
          .Where ( eUsage => eUsage.AttributeIdTuple.Equals(eachAttributesInUse)));
      }


      // See if we're actually removing something that's still in use somewhere in the project
      if (attributesInUse.Count > 0)
      {
        userInputService.ShowAttributeConflicts("Cannot update the attributes because the following attributes are in use. The attributes must be taken out of use before they can be removed from the project.",
          attributesInUse);
        // Returning false stops execution, so the recipe is never changed while a dropped
        // attribute is still in use.
        return false;
      }

      return true;
    }

    protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
    {
      // An existing data connector in the recipe is updated in place; otherwise the UI settings
      // are added as new recipe content.
      if ( DataConnectorExistsInRecipe )
      {
        UpdateSettingsInRecipe();
      }
      else
      {
        AddUserInterfaceSettingsToRecipe();
      }
    }

    protected override void OnPostExecute(IUserInputService userInputService)
    {
      if ( addUserInterfaceSettingsToRecipeOutput.Errors.Count == 0 )
      {
        return;
      }
      
      string combinedMessage = "";
      foreach (ICommandOutputArgs commandOutputArgs in addUserInterfaceSettingsToRecipeOutput.Errors)
      {
        // Only problem arguments that belong to this settings action are reported; errors for
        // other actions are skipped.
        var commandArgumentProblemses = 
          commandOutputArgs.ProblemArguments.Where(p=>p.ArgumentId == uiAttributeSettings.ActionId)
            .ToArray();
        if ( commandArgumentProblemses.Length > 0 )
        {
          string combinedNames= "";
          for(int index =0; index < commandArgumentProblemses.Length; index++ )
          {
            var problemArg = commandArgumentProblemses[index];
            combinedNames += problemArg.TargetName;
            if (index + 1 < commandArgumentProblemses.Length) combinedNames += ", ";
          }
          // Example: problems on targets A and B give a line like "A, B:  message", one line per
          // erroring output.
          combinedMessage += $"{combinedNames}:  {commandOutputArgs.ErrorMessage}\r\n";
        }
      }
      if ( !string.IsNullOrEmpty(combinedMessage))
      {
        userInputService.ShowErrorMessage(combinedMessage);
      }

    }

  }

}
