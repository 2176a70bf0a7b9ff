/*
 * Appends an ExecutePlugInCmdArgs action to the recipe for each SDK plug-in from the toolkit
 * factory whose ID the recipe's plug-in actions do not already carry, and logs an error for each
 * one already present. The recipe arrives through RecipeParameter, which enables the command only
 * when the recipe is non-null. OnExecute stores the result of RefreshPlugInActions, and
 * OnPostExecute reads that stored result to show an error message on failure, so it relies on
 * OnExecute having run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
  /// <summary>
  /// Command that adds every available SDK plug-in to the recipe.
  /// </summary>
  public class AddPlugInsCommand : CoreCommand
  {
    /// <summary>
    /// Set only by RecipeParameter and modified by OnExecute.
    /// </summary>
    private ICadScriptDocument _recipe;
    private IScriptOutputArgs _outputArgs;

    public override string CommandName
    {
      get { return "AddPlugIns"; }
    }

    public AddPlugInsCommand()
      : base("Add", "Add a new view.")
    {
    }

    /// <summary>
    /// Execution mode    
    /// </summary>
    public override ExecutionType PreferredExecutionMode
    {
      get { return ExecutionType.Modifier; }
    }

    /// <summary>
    /// Input to the recipe...
    /// </summary>
    [CoreCommandParameterAttribute("Recipe", "Recipe")]
    public ICadScriptDocument RecipeParameter
    {
      set
      {
        _recipe = value;
        // A null recipe disables the command, so OnExecute can assume a recipe exists.
        CanExecute = _recipe != null;
      }
    }


    /// <summary>
    /// Adds an action for each SDK plug-in that the recipe doesn't reference yet
    /// </summary>
    /// <param name="progressTracker"></param>
    /// <param name="commandParameter"></param>
    protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
    {
      // Find the existing plugins...
      var existingPlugins = new HashSet<Guid>(
        _recipe.PlugInActions.Select(p => p.PlugInId));

      // Go through all SDK plugins...
      foreach (SdkPlugInInfo eachPlugInInfo in CoreToolkitFactory.Instance.GetAllSdkPlugIns())
      {
        // The ID set is built once before the loop, so each check is a hash lookup against the
        // recipe's actions as they stood on entry.
        if (!existingPlugins.Contains(eachPlugInInfo.Id))
        {
          var cadCommandArgs =new ExecutePlugInCmdArgs("ExecutePlugInsCmd")
          {
            PlugInId = eachPlugInInfo.Id,
            PlugInDisplayName = eachPlugInInfo.DisplayName,
            PlugIn = eachPlugInInfo.PlugIn
          };
          _recipe.AddCommandArg(cadCommandArgs);
        }
        else
        {
          Log.Log(LoggingLevel.Error, "error",
            $"Unable to add plug-in '{eachPlugInInfo.DisplayName}' to the recipe because the plug-in ID '{eachPlugInInfo.Id}' is already referenced by the recipe.");
        }
      }

      // Plug-in actions are refreshed once after all additions, not once per plug-in, and the
      // result is kept for OnPostExecute.
      _outputArgs = _recipe.RefreshPlugInActions(progressTracker);
    }


    protected override void OnPostExecute(IUserInputService userInputService)
    {
      if (!_outputArgs.Success)
      {
        userInputService.ShowErrorMessage(_outputArgs.ErrorMessage);
      }
    }

    public override ICommandOutputArgs ExecuteCommand(IScriptDocument scriptDocument, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, 
      bool refreshErrorChecking = true)
    {
      // The command runs only through OnExecute, and neither this scripting entry point nor
      // CreateCommandArgs is supported.
      throw new NotSupportedException();
    }

    public override ICommandArgs CreateCommandArgs()
    {
      throw new NotSupportedException();
    }
  }
}
