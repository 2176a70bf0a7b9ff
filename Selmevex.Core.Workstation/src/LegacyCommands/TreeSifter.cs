/*
 * Base for commands that apply a fixed visibility filter, possibly null, to the assembly tree. The
 * AssemblyTree setter moves the FilterChanged subscription to the new tree and re-evaluates. The
 * command is enabled only when a tree is present and its current filter is not already this one.
 */
using System;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Workstation.LegacyCommands
{

    public abstract class TreeSifter : CoreCommand
    {
        private readonly Func<ITreeObject, bool> treeVisibilityFilter;
        private ISelmevexTreeControl tree;

        protected TreeSifter(string displayText, string detailedDisplayText, Func<ITreeObject, bool> filterFunction) : base(displayText, detailedDisplayText)
        {
          treeVisibilityFilter = filterFunction;
        }

        private void AssemblyTreeOnFilterChanged(object sender, EventArgs e)
        {
          UpdateCanExecute();
        }

        private void UpdateCanExecute()
        {
            // Compares with delegate equality, so a filter equal to the tree's current one
            // disables the command; a null filter counts as applied when the tree's filter is
            // null.
            CanExecute = tree != null && (tree.TreeVisibilityFilter != treeVisibilityFilter);
        }

        [CoreCommandParameter("AssemblyTree", "AssemblyTree")]
        public ISelmevexTreeControl AssemblyTree
        {
          set
          {
            if (tree != null)
            {
              tree.FilterChanged -= AssemblyTreeOnFilterChanged;
            }

            tree = value;

            if (tree != null)
            {
              tree.FilterChanged += AssemblyTreeOnFilterChanged;
            }

            UpdateCanExecute();
          }
        }

        #region CoreCommand overrides

        public override ICommandArgs CreateCommandArgs()
        {
          return null;
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, System.Collections.Generic.IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
          return null;
        }

        /// <summary>
        /// Needs AssemblyTree to have been set; after this, CanExecute changes only when the tree
        /// raises FilterChanged.
        /// </summary>
        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
          tree.TreeVisibilityFilter = treeVisibilityFilter;
        }

        #endregion
    }
}
