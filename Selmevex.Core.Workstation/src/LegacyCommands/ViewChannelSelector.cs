/*
 * Base for commands that replace the current selection with entities taken from the context view.
 * Each parameter setter stores its value and re-evaluates. The command is enabled only when the
 * context view, recipe, selection and product are present and the product finds the view; the
 * subclass then decides from the view and whether it is imported. On execution the subclass fills
 * a list that becomes the current selection.
 */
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
    public abstract class ViewChannelSelector : CoreCommand
    {
        private ViewId contextView;
        private ICadScriptDocument recipe;
        private IBasicSelection coreSelection;

        private ViewSelection viewSelection;

        [CoreCommandParameter("ViewSelection", "ViewSelection")]
        public ViewSelection ViewSelectionParameter
        {
          set
          {
            viewSelection = value;
            // Any property change on the ViewSelection re-evaluates CanExecute; the handler is
            // added on each assignment.
            viewSelection.PropertyChanged += ViewSelectionOnPropertyChanged;
            UpdateCanExecute();
          }
        }

        [CoreCommandParameter("ContextView", "ContextView")]
        public ViewId ContextViewParameter { set { contextView = value; UpdateCanExecute(); } }
        [CoreCommandParameter("Recipe", "Recipe")]
        public ICadScriptDocument RecipeParameter { set { recipe = value; UpdateCanExecute(); } }
        [CoreCommandParameter("Selection", "CoreSelectionList")]
        public IBasicSelection Selection { set { coreSelection = value; UpdateCanExecute(); } }

        protected ViewChannelSelector(string displayText, string detailedDisplayText) : base(displayText, detailedDisplayText)
        {
        }

        /// <summary>
        /// Read from the toolkit factory on each access; null when there is no CAD document.
        /// </summary>
        protected ICadProduct Product => CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();

        private void UpdateCanExecute()
        {
          if (contextView == ViewId.InvalidId || recipe == null || coreSelection == null || Product == null)
          {
              CanExecute = false;
              return;
          }

          var uiView = Product.GetViewById(contextView);
          if (uiView == null)
          {
              CanExecute = false;
              return;
          }

          // A view is imported when the product has it but the recipe does not.
          bool imported = recipe.GetViewById(uiView.ViewId) == null;

          CanExecute = OnEvaluateCanExecute(imported, uiView);
        }
        
        /// <summary>
        /// The default accepts every view; subclasses override it to restrict.
        /// </summary>
        protected virtual bool OnEvaluateCanExecute(bool imported, INamedView view)
        {
          return true;
        }

        protected abstract void BuildNewSelection(INamedView view, List<ISelectedItem> newSelection);

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument r, System.Collections.Generic.IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
          return null;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
          // Looked up again from the product at execution rather than kept from UpdateCanExecute.
          var uiView = Product.GetViewById(contextView);

          var newSelection = new List<ISelectedItem>();

          BuildNewSelection(uiView, newSelection);

          // The collected items are passed as one array; when none matched, the array is empty.
          coreSelection.MakeCurrentSelection(newSelection.ToArray());

        }

        public override ICommandArgs CreateCommandArgs() { return null; }

        private void ViewSelectionOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
          UpdateCanExecute();
        }
    }
}
