/*
 * Base for commands that save a query into the recipe. The settings, selection and recipe
 * parameters each trigger a re-check of CanExecute, and so does every selection change event.
 * EvaluateCanExecute applies shared null and bad-query checks before it asks the subclass.
 * Subclasses read the protected recipe, selection, query and treeObjectProvider fields in
 * OnExecute, and after execution the project is flagged as not saved.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Generic;



namespace Selmevex.Core.Workstation.LegacyCommands
{
    public abstract class QuerySaver : CoreCommand
    {
        protected ICadScriptDocument recipe;
        protected IBasicSelection selection;
        protected QueryExpression query;
        protected ITreeObjectProvider treeObjectProvider;
        private bool _isProjectSaved;

        [CoreCommandParameter("TreeObjectProvider", "TreeObjectProvider")]
        public ITreeObjectProvider TreeObjectProviderParameter
        {
            set
            {
                treeObjectProvider = value;
            }
        }
        [CoreCommandParameter("Settings", "QuerySettings")]
        public QueryExpression FindSettingsParameter
        {
            set
            {
                query = value;
                // Replacing the query re-runs the enable check, because emptiness and validity
                // depend on it.
                EvaluateCanExecute();
            }
        }
        [CoreCommandParameter("Selection", "CoreSelectionList")]
        public IBasicSelection Selection
        {
            set
            {
                if (selection != null)
                {
                    // Detaching from the old selection first means it can no longer trigger
                    // re-evaluation on this command once replaced.
                    selection.SelectionChanged -= SelectionOnSelectionChanged;
                }

                selection = value;

                if (selection != null)
                {
                    selection.SelectionChanged += SelectionOnSelectionChanged;
                }
                else
                {
                    // A null selection disables the command directly, without running
                    // EvaluateCanExecute.
                    this.CanExecute = false;
                }
            }
        }
        private void SelectionOnSelectionChanged(object sender, SelectionChangedEventArgs<ISelectedItem> selectedItems)
        {
            EvaluateCanExecute();
        }
        [CoreCommandParameter("Recipe", "Recipe")]
        public ICadScriptDocument RecipeParameter
        {
            set
            {
                recipe = value;
                EvaluateCanExecute();
            }
        }
        [CoreCommandParameter("IsProjectSaved", "IsProjectSaved")]
        public bool IsProjectSaved
        {
            get
            {
                return _isProjectSaved;

            }
            set
            {
                _isProjectSaved = value;
            }
        }

        protected QuerySaver(string displayText, string detailedDisplayText) : 
            base(displayText, detailedDisplayText)
        {
        }

        protected ICadProduct CadProduct
        {
            get
            {
                // Looked up on each access, so it follows whatever CAD document the factory
                // currently returns; null when there is none.
                var cadDocument = CoreToolkitFactory.Instance.GetCadDocument();

                return cadDocument?.GetProduct();
            }
        }

        
        protected void EvaluateCanExecute()
        {
            var searcher = new ProductSearcher(CoreToolkitFactory.Instance.GetCadDocument(), true, false);

            // These null checks come first, so OnEvaluateCanExecute in subclasses can use recipe
            // and query without checking them.
            if (CadProduct == null || recipe == null || query == null)
            {
                this.CanExecute = false;
            }
            else if (query.IsEmpty)
            {
                // An empty query skips the IsBadQuery test and goes straight to the subclass rule.
                this.CanExecute = OnEvaluateCanExecute();
            }
            else if (searcher.IsBadQuery(query))
            {
                CanExecute = false;
            }
            else
            {
                this.CanExecute = OnEvaluateCanExecute();
            }
        }

        /// <summary>
        /// Subclass rule, consulted only after the shared checks pass; its result becomes
        /// CanExecute.
        /// </summary>
        protected abstract bool OnEvaluateCanExecute();

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            // Runs after each execution of a subclass that keeps this override, marking the
            // project as not saved.
            IsProjectSaved = false;
        }

        public override ICommandArgs CreateCommandArgs()
        {
            return null;
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument r, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            throw new NotImplementedException();
        }
    }
}
