/*
 * Removes recipe actions of fixed command types from the entities in the current selection, and
 * keeps the command's enabled state in step with the recipe, the selection and the main window's
 * CanClearActions flag. ActionClearer holds the shared logic; each subclass supplies only a
 * command name and the recipe command names it clears, and ClearChangeAttributesCommand also lets
 * a parameter turn off clearing at root level. Execution runs OnPreExecute, which saves the
 * selection, then OnExecute, which batches the removals between BeginFastClearAction and
 * EndFastClearAction, then OnPostExecute, which restores the saved selection. DetermineClearable
 * enables the command when any selected entity has an action of one of the listed types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
  /// <summary>
  /// Contains common rules and actions for implementing a clear commmand
  ///  This consolidates the specific commands so that we don't have to copy and paste this code
  /// </summary>
  public abstract class ActionClearer : SelectedEntityWatcher
  {
    /// <summary>
    /// Captured by OnPreExecute and reapplied by OnPostExecute, so those two must run in that order
    /// around OnExecute.
    /// </summary>
    private List<ISelectedItem> _reselectionItems;
    /// <summary>
    /// Recipe command names such as the ones the subclasses below pass in; each is converted to a
    /// command enum wherever it is used.
    /// </summary>
    private readonly string[] _commandNamesToClear;
    private readonly MainWindowViewModel _mainWindowViewModel;

    /// <summary>
    /// Determines whether executing the clear action should affect occurrences
    /// that exist at the root assembly level
    /// </summary>
    protected bool AllowRootClear = true;
    
    protected ActionClearer(string displayText, string detailedDisplayText, string[] commandNamesToClear,
      MainWindowViewModel mainWindowViewModel)        : 
        base(displayText, detailedDisplayText)
    {
      _commandNamesToClear = commandNamesToClear;
      _mainWindowViewModel = mainWindowViewModel;

      // Subscribed here so that a change to the main window's CanClearActions flag re-runs
      // DetermineClearable.
      mainWindowViewModel.PropertyChanged += MainWindowModelChanged;
    }

    private void MainWindowModelChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(MainWindowViewModel.CanClearActions))
      {
        DetermineClearable();
      }
    }

    public override ExecutionType PreferredExecutionMode
    {
      get { return ExecutionType.Modifier; }
    }
    protected override void OnRecipeModified()
    {
      DetermineClearable();
    }

    protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
    {
      // The selection is read into lists once, before the loop, and the same lists are reused for
      // every command name.
      IRichSelection selection = CurrentSelection; 
      var instances = new List<ICadInstance>(selection.GetInstances());
      var componentOccurrences = new List<ICadComponentOccurrence>(selection.GetComponentOccurrences());
      var gdtOccurrences = new List<ICadGdtAnnotation>(selection.GetGdt());
      var supplementalGeometryOccurrences = new List<ICadSupplementalGeometry>(selection.GetSupplementalGeometry());
      var views = new List<INamedView>(selection.GetViews());
      var documents = new List<ICadEntity>(selection.GetDocuments());
      
      ICadRefreshController cadRefreshController = BuildRefreshController();
      ICadProduct product = CadProduct;
      
      progressTracker.SetStatus("Removing actions from the Recipe...");
      // Opens the batch that each FastClearAction call below joins; EndFastClearAction after the
      // loop closes it.
      cadRefreshController.BeginFastClearAction(recipe);

      foreach (string commandName in _commandNamesToClear)
      {
        var commandType = CadCommandNames.GetCommandEnumFromStringName(commandName);

        IDictionary<ICadEntity, ICadCommandArgs> entitiesWithActions = recipe.GetAllEntitiesWithActions(commandType, product);

        foreach (ICadInstance instance in instances)
        {
          // A null instance in the selection stands for the root assembly, which is cleared only
          // while AllowRootClear is true.
          if (instance == null)
          {
            if  (AllowRootClear )
            { 
              ClearCadInstanceActions(entitiesWithActions, product.RootAssembly, cadRefreshController);
            }   
          }
          else
          {
            ClearCadInstanceActions(entitiesWithActions, instance, cadRefreshController);
          }
        }

        foreach (ICadComponentOccurrence occurrence in componentOccurrences)
        {
          ClearCadInstanceActions(entitiesWithActions, occurrence, cadRefreshController);
        }

        foreach (ICadGdtAnnotation gdtOccurrence in gdtOccurrences)
        {
          ClearCadInstanceActions(entitiesWithActions, gdtOccurrence, cadRefreshController);
        }

        foreach (ICadSupplementalGeometry occurrence in supplementalGeometryOccurrences)
        {
          ClearCadInstanceActions(entitiesWithActions, occurrence, cadRefreshController);
        }

        foreach (INamedView view in views)
        {
          ClearCadInstanceActions(entitiesWithActions, view, cadRefreshController);
        }

        foreach (ICadEntity document in documents)
        {
          ClearCadInstanceActions(entitiesWithActions, document, cadRefreshController);
        }

        // The workspace is treated as root level, so it is also skipped when AllowRootClear is
        // false.
        if ( AllowRootClear && selection.IsWorkspaceSelected )
        {
          ClearCadInstanceActions(entitiesWithActions, product.Workspace, cadRefreshController);
        }

        IQueryCmdArgs query = selection.SelectedRecipeQuery;
        // When the selected recipe query holds an action of this type, that action is reverted
        // through the recipe itself rather than through the refresh controller.
        if ( query != null && query.HasAction(commandType))
        {
          progressTracker.SetStatus("Clearing action on the selected query...");
          recipe.RevertContainedQueryActions(query.ActionId, product, commandType,  progressTracker.CreateSubtracker());
        }
      }

      // Tree updates are paused while the batch ends and the queries refresh, and they resume only
      // after both are done.
      treeObjectProvider.PauseTreeUpdates();
      cadRefreshController.EndFastClearAction(recipe, progressTracker  );
      recipe.RefreshQueries(product, progressTracker.CreateSubtracker(), false);
      treeObjectProvider.ResumeTreeUpdates();
    }
    
    protected override void OnPostExecute(IUserInputService userInputService)
    {
      // do this so that some of our required entities are zero'd out (like instance information)
      CurrentSelection.MakeCurrentSelection(_reselectionItems.ToArray());

      // Reports success unconditionally and requests a tree refresh after the actions are removed.
      userInputService.HandlePostToolApply(CoreScriptOutputArgs.SucceededArgs, refreshTree:true);
    }

    private void ClearCadInstanceActions(IDictionary<ICadEntity, ICadCommandArgs> actionsDictionary, ICadEntity entity, 
      ICadRefreshController cadRefreshController)
    {
      // For an instance, the action on its referenced entity is cleared first, and an action keyed
      // on the instance itself is cleared as well, so one call can remove two actions.
      if (entity is ICadInstance instance && actionsDictionary.ContainsKey(instance.ReferencedEntity))
      {
        var command = actionsDictionary[instance.ReferencedEntity];
        cadRefreshController.FastClearAction(recipe, command);

      }

      if (actionsDictionary.ContainsKey(entity))
      {
        cadRefreshController.FastClearAction(recipe, actionsDictionary[entity]);
      }
      // Marks the project unsaved on every call, whether or not an action was found.
      IsProjectSaved = false;
    }

    private ICadRefreshController BuildRefreshController()
    {
      return new CadRefreshController();
    }

    private void DetermineClearable()
    {
      var product = CadProduct;
      // A missing recipe or document, a document without data, or a main window that forbids
      // clearing disables the command before the selection is examined.
      if (recipe == null || CadDocument == null  || !CadDocument.HasAnyData || !_mainWindowViewModel.CanClearActions)
      {
        CanExecute = false;
        return;
      }

      IRichSelection selection = CurrentSelection; 

      var selectedQuery = CurrentSelection.SelectedRecipeQuery;

      // A selected query with an action of any listed type is enough on its own to enable the
      // command.
      if (selectedQuery != null && _commandNamesToClear.Any(name => selectedQuery.HasAction(CadCommandNames.GetCommandEnumFromStringName(name))))
      {
        CanExecute = true;
        return;
      }

      // Deal with errant types...
      if (_commandNamesToClear.All(name => !HasCommandType(name) || recipe.FindFirstCommandWithName(name) == null))
      {
        // When every listed name is either unknown or absent from the recipe, there is nothing to
        // clear.
        CanExecute = false; 
        return;
      }

      // With one command name, each selection sequence is tested only once, so the lazy sequence
      // is used as it is. With several names, the loop may test the same sequence again for each
      // command type, so the sequence is read into an array once.
      bool singleCommand = _commandNamesToClear.Length == 1;
      // ALGORITHM - only get the selected entities if the command count is greater than 1 otherwise use
      //  an IEnumerable
      IEnumerable<ICadComponentOccurrence> componentOccurences = null;
      IEnumerable<ICadGdtOccurrence> gdtOccurences = null;
      IEnumerable<ICadSupplementalGeometryOccurrence> smOccurences = null;
      IEnumerable<INamedView> namedViews = null;
      IEnumerable<ICadEntity> documentEntities = null;

      foreach (string eachCommandName in _commandNamesToClear)
      {
        var commandType = CadCommandNames.GetCommandEnumFromStringName(eachCommandName);
          var dictionaryOfEntities = recipe.GetAllEntitiesWithActions(commandType, product);

        // Command types with no actions in the recipe are skipped without reading the selection.
        if (dictionaryOfEntities.Count > 0)
        {
          // Don't need to set arrays if this is a single command...
          if ( componentOccurences == null)
          {
            componentOccurences = singleCommand ? selection.GetComponentOccurrences() : selection.GetComponentOccurrences().ToArray();
          }

          // An action on the workspace enables the command only when root-level clearing is
          // allowed.
          if (dictionaryOfEntities.ContainsKey(product.Workspace) && AllowRootClear)
          {
            CanExecute = true;
            return;
          }

          //Is component occurrence present
          if (componentOccurences.Any( c => dictionaryOfEntities.ContainsKey(c) ||           
            c.Instance != null && dictionaryOfEntities.ContainsKey(c.Instance) ||
            dictionaryOfEntities.ContainsKey(c.DagComponent) && ( AllowRootClear || c != product.RootOccurrence )))
          {
            // A component occurrence matches through itself, its instance or its component; when
            // AllowRootClear is false, the component match is ignored for the root occurrence.
            CanExecute = true;
            return;
          }
          if (gdtOccurences == null)
          {
            gdtOccurences = singleCommand ? selection.GetGdtOccurrences() : selection.GetGdtOccurrences().ToArray();
          }
          // A GDT occurrence matches through itself or its Gdt entity.
          if (gdtOccurences.Any(c => dictionaryOfEntities.ContainsKey(c) || dictionaryOfEntities.ContainsKey(c.Gdt)))
          {
            CanExecute = true;
            return;
          }

          if (smOccurences == null)
          {
            smOccurences = singleCommand ? selection.GetSupplementalGeometryOccurrences() : selection.GetSupplementalGeometryOccurrences().ToArray();
          }
          // A supplemental geometry occurrence matches through itself or its SupplementalGeometry
          // entity.
          if (smOccurences.Any(c => dictionaryOfEntities.ContainsKey(c) || dictionaryOfEntities.ContainsKey(c.SupplementalGeometry)))
          {
            CanExecute = true;
            return;
          }

          if (namedViews == null)
          {
            namedViews = singleCommand ? selection.GetViews() : selection.GetViews().ToArray();
          }
          if (namedViews.Any(dictionaryOfEntities.ContainsKey ))
          {
            CanExecute = true;
            return;
          }

          if (documentEntities == null)
          {
            documentEntities = singleCommand ? selection.GetDocuments() : selection.GetDocuments().ToArray();
          }
          if ( documentEntities.Any( dictionaryOfEntities.ContainsKey ))
          {
            CanExecute = true;
            return;
          }
        }
      }
      // No selected entity carries an action of any listed type.
      CanExecute = false;
    }

    private bool HasCommandType(string commandName)
    {
      bool hasCommandType = true;
      try
      {
        // GetCommandEnumFromStringName reports an unknown name by throwing, so any exception here
        // means the name has no command type.
        CadCommandNames.GetCommandEnumFromStringName(commandName);
      }
      catch (Exception)
      {
        hasCommandType = false;
      }
      return hasCommandType;
    }

    protected override void OnSelectionChanged()
    {
      DetermineClearable();
    }

    protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter=null)
    {
      // save off the position for reselecting (which allows us to expose all of the actions for
      //  subsequent ActionClearer executions)
      _reselectionItems = CurrentSelection.GetCurrentSelection();

      // This never cancels execution; it only records the selection for OnPostExecute.
      return true;
    }
  }

  /// <summary>
  /// Clears the actions created by AddAnnotationsCmd.
  /// </summary>
  public class ClearAddAnnotationsActionCommand : ActionClearer
  {
    public override string CommandName
    {
      get
      {
        return "ClearAddAnnotationsAction";
      }
    }

    public ClearAddAnnotationsActionCommand(MainWindowViewModel mainWindowViewModel) :
      base("Annotations","Clear Annotation Action", new []{"AddAnnotationsCmd"}, mainWindowViewModel)
    {
    }
  }
  /// <summary>
  /// CommandName is distinct from the string that ClearAddAnnotationsActionCommand returns.
  /// </summary>
  public class ClearAddOverlayTextBoxActionCommand : ActionClearer
  {
    public override string CommandName
    {
      get
      {
        return "ClearAddOverlayTextBoxAction";
      }
    }
 
    public ClearAddOverlayTextBoxActionCommand(MainWindowViewModel mainWindowViewModel) :
      base("OverlayTextBox","Clear OverlayTextBox Action", new []{"AddOverlayTextBoxCmd"}, mainWindowViewModel)
    {
    }
    
  }

  /// <summary>
  /// The only subclass that exposes AllowRootClear as a command parameter; the other subclasses
  /// keep the default of true.
  /// </summary>
  public class ClearChangeAttributesCommand : ActionClearer
  {
    public override string CommandName
    {
      get
      {
        return "ClearChangeAttributesAction";
      }
    }
 
    public ClearChangeAttributesCommand(MainWindowViewModel mainWindowViewModel) :
      base("Attributes", "Clear Attributes Action", new []{"ChangeAttributesCmd"}, mainWindowViewModel)
    {
    }

    [CoreCommandParameterAttribute("AllowRoot", "False")]
    public bool AllowRootParameter
    {
      // Setting this to false stops the root assembly, the workspace and the root occurrence's
      // component from being cleared or counted by DetermineClearable.
      set { AllowRootClear = value; }
    }
  }
  
  /// <summary>
  /// Although CommandName also mentions faces, only TessellateCmd actions are listed for clearing.
  /// </summary>
  public class ClearTessellateActionCommand : ActionClearer
  {
    public override string CommandName
    {
      get
      {
        return "ClearTessellateAndFacesActions";
      }
    }
 
    public ClearTessellateActionCommand(MainWindowViewModel mainWindowViewModel) :
      base("Simplify", "Clear Simplify Action", new []{"TessellateCmd"}, mainWindowViewModel)
    {
    }
   
    
  }
}
