/*
 * Abstract base for commands that react to the user's selection. Injected parameters supply the
 * recipe, tree provider and selection list. The recipe and selection setters move event handlers
 * from the old object to the new one, so only the current objects raise DocumentModified and
 * SelectionChanged, which are forwarded to OnRecipeModified and the abstract OnSelectionChanged. A
 * null recipe, provider or selection disables the command, and subclasses read the selection
 * through CurrentSelection.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public abstract class SelectedEntityWatcher : CoreCommand
    {
        protected SelectedEntityWatcher(string displayText, string detailedDisplayText)
          : base(displayText, detailedDisplayText) { }

        private bool isProjectSaved;

        [CoreCommandParameter("IsProjectSaved", "IsProjectSaved")]
        public bool IsProjectSaved
        {
            get { return isProjectSaved; }
            set { isProjectSaved = value; }
        }

        protected Selmevex.Core.Framework.Documents.Script.ICadScriptDocument recipe;

        [CoreCommandParameter("Recipe", "Recipe")]
        public ICadScriptDocument CadScriptDocument
        {
            set
            {
                // Unsubscribes from the previous recipe before replacing it, so the command stops
                // receiving events from a document it no longer holds.
                if (recipe != null)
                {
                    recipe.DocumentModified -= recipe_DocumentModified;
                }
                recipe = value;
                if (recipe != null)
                {
                    recipe.DocumentModified += recipe_DocumentModified;
                }
                // Runs on every assignment, including null, so subclasses refresh without waiting
                // for a DocumentModified event.
                OnRecipeModified();
                // Disabling comes after the hook, so a null recipe overrides any CanExecute a
                // subclass set in OnRecipeModified.
                if (recipe == null)
                {
                    CanExecute = false;
                }
            }
        }

        protected ITreeObjectProvider treeObjectProvider;

        [CoreCommandParameter("TreeObjectProvider", "TreeObjectProvider")]
        public ITreeObjectProvider TreeObjectProvider
        {
            set
            {
                treeObjectProvider = value;
                // A non-null provider does not re-enable the command; enabling is left to the
                // subclass hooks.
                if (treeObjectProvider == null)
                {
                    CanExecute = false;
                }
            }
        }

        IBasicSelection selection;

        [CoreCommandParameter("Selection", "CoreSelectionList")]
        public IBasicSelection Selection
        {
            set
            {
                // The handler is detached from the old list first, so a replaced list no longer
                // drives OnSelectionChanged.
                if (selection != null)
                    selection.SelectionChanged -= selection_SelectionChanged;
                selection = value;
                if (selection != null)
                {
                    selection.SelectionChanged += selection_SelectionChanged;
                }
                else
                {
                    // A non-null selection is not enabled here; the subclass's OnSelectionChanged
                    // sets CanExecute on the next change.
                    CanExecute = false;
                }
            }
        }

        /// <summary>
        /// Both are looked up from the factory on every access, so they follow whichever document
        /// is current.
        /// </summary>
        protected virtual Selmevex.Core.Framework.Documents.ICadProduct CadProduct => Core.Framework.Factory.CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();
        protected ICadDocument CadDocument => Core.Framework.Factory.CoreToolkitFactory.Instance.GetCadDocument();

        void selection_SelectionChanged(object sender, EventArgs e)
        {
            OnSelectionChanged();
        }

        protected abstract void OnSelectionChanged();

        /// <summary>
        /// Builds a new RichSelection from the selection, product and recipe on every read.
        /// </summary>
        protected virtual IRichSelection CurrentSelection => new RichSelection(selection, CadProduct, recipe);

        void recipe_DocumentModified(object sender, EventArgs e)
        {
            OnRecipeModified();
        }

        /// <summary>
        /// Empty by default; subclasses override it to react to recipe assignment or modification.
        /// </summary>
        protected virtual void OnRecipeModified()
        { }

        public override ICommandArgs CreateCommandArgs()
        {
            return null;
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument r, IEnumerable<ICommandArgs> argsList, Core.Framework.Documents.ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            throw new System.NotImplementedException();
        }
    }
}
