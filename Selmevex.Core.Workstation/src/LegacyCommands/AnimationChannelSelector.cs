/*
 * Base class for commands that replace the current selection with items a subclass chooses. It is
 * enabled only when a context animation frame ID, a recipe and a selection target are all set and
 * the recipe resolves that ID to a frame. Each parameter setter re-runs EvaluateCanExecute, and a
 * change on the supplied ViewSelection does the same through FrameSelected. On execution the
 * subclass fills a list through BuildNewSelection, where it can use the BuildNewSelectionEx helper
 * to map CAD entities to selection items, and that list becomes the current selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
  public abstract class AnimationChannelSelector : CoreCommand
  {
    protected ViewId contextStep;
    private ViewSelection viewSelection;
    private ICadScriptDocument _recipe;
    private IBasicSelection _selection;

    /// <summary>
    /// Subclasses append the items to select; the list starts empty, and whatever they add replaces
    /// the whole current selection.
    /// </summary>
    protected abstract void BuildNewSelection( List< ISelectedItem > newSelection );

    protected AnimationChannelSelector( string displayText, string detailedDisplayText ):
      base(displayText, detailedDisplayText)
    {
    }

    [CoreCommandParameter("ViewSelection","ViewSelection")]
    public ViewSelection ViewSelectionParameter
    {
      set
      {
        viewSelection = value;
        // Lets later property changes on the view selection re-evaluate whether the command can
        // run.
        viewSelection.PropertyChanged += FrameSelected;
        EvaluateCanExecute();
      }
    }

    [CoreCommandParameter("ContextStep", "ContextAnimationFrame")]
    public ViewId ContextStepParameter
    {
      set
      {
        contextStep = value;
        EvaluateCanExecute();
      }
    }
    
    [CoreCommandParameter("Recipe", "Recipe")]
    public ICadScriptDocument RecipeParameter
    {
      set
      {
        _recipe = value;
        EvaluateCanExecute();
      }
    }

    [CoreCommandParameter("Selection","CoreSelectionList")]
    public IBasicSelection Selection
    {
      set
      {
        _selection = value;
        EvaluateCanExecute();
      }
    }

    protected ICadProduct Product
    {
      get
      {
        // The document is read fresh on each access, and the result is null when the factory
        // returns no CAD document.
        ICadDocument document = CoreToolkitFactory.Instance.GetCadDocument();
        return document?.GetProduct();
      }
    }

    private void EvaluateCanExecute()
    {
      // All three inputs are required; viewSelection is not checked, so the command can be enabled
      // before it is set.
      if (contextStep == ViewId.InvalidId || _recipe == null || _selection == null)
      {
        CanExecute = false;
        return;
      }

      IAnimationFrame frame = _recipe.GetAnimationFrameById(contextStep);
      
      // A valid ID that the recipe cannot resolve to a frame still disables the command.
      CanExecute = frame != null;

    }
    public override ICommandOutputArgs ExecuteCommand(IScriptDocument  r, IEnumerable<ICommandArgs> argsList,
      ProgressTracker progressTracker, bool refreshErrorChecking = true)
    {
      throw new NotSupportedException();
    }
    protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
    {
      var newSelection = new List<ISelectedItem>();
      BuildNewSelection(newSelection);
      _selection.MakeCurrentSelection(newSelection.ToArray());
    }

    public override ICommandArgs CreateCommandArgs()
    {
      return null;
    }

    /// <summary>
    /// Each entity is tested against the three types in order, and only the first match is added.
    /// Component occurrences become plain items, while GDT occurrences and other child occurrences
    /// also carry their parent's ID. Entities matching none of the types are skipped, and a null
    /// sequence adds nothing.
    /// </summary>
    protected static void BuildNewSelectionEx(ICollection<ISelectedItem> newSelection, IEnumerable<ICadEntity> entities)
    {
      if( entities == null) return;
      foreach( ICadEntity cadEntity in entities )
      {
        if (cadEntity is ICadComponentOccurrence occurrence)
        {
          newSelection.Add(new SelectedItem(occurrence.TypeOfEntity, occurrence.Id));
          continue;
        }

        if (cadEntity is ICadGdtOccurrence gdtOccurrence)
        {
          newSelection.Add(new SelectedChildOccurrenceItem(gdtOccurrence.TypeOfEntity, 
            gdtOccurrence.Parent.Id, gdtOccurrence.Id));
          continue;
        }

        if (cadEntity is ICadDisplayableChildOccurrence childOccurrence)
        {
          newSelection.Add(new SelectedChildOccurrenceItem(childOccurrence.TypeOfEntity,
            childOccurrence.Parent.Id, childOccurrence.Id));
        }
        
      }
    }
    private void FrameSelected(object sender, PropertyChangedEventArgs e)
    {
      EvaluateCanExecute();
    }
  }
}
