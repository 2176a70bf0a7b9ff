/*
 * Base for commands that show or hide one assembly-tree column, chosen by a field name and a fixed
 * mode from the subclass. The tree arrives through the AssemblyTree parameter, whose setter moves
 * the ColumnVisibilityChange subscription to the new tree. Each change re-evaluates CanExecute,
 * which is true only when running would change the column's state.
 */
using System;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public abstract class TreeColumnVisibilityChanger : CoreCommand
    {
        private readonly string fieldName;
        private readonly bool showMode;

        private ISelmevexTreeControl tree;

        protected TreeColumnVisibilityChanger(string displayText, string detailedDisplayText, string fieldName, bool showMode) : base(displayText, detailedDisplayText)
        {
            this.fieldName = fieldName;
            this.showMode = showMode;
            // Stays disabled until a tree is supplied.
            CanExecute = false;
        }

        [CoreCommandParameter("AssemblyTree", "AssemblyTree")]
        public ISelmevexTreeControl AssemblyTree
        {
          set
          {
            // Detach from the previous tree so its column changes stop driving this command.
            if (tree != null)
            {
              tree.ColumnVisibilityChange -= TreeOnColumnVisibilityChange;
            }

            tree = value;

            if (tree != null)
            {
              tree.ColumnVisibilityChange += TreeOnColumnVisibilityChange;
            }

            UpdateCanExecute();
          }
        }

        private void TreeOnColumnVisibilityChange(object sender, EventArgs e)
        {
          UpdateCanExecute();
        }

        private void UpdateCanExecute()
        {
          if (tree == null)
          {
            CanExecute = false;
            return;
          }

          var columnVisible = tree.IsFieldVisible(fieldName);

          // Example: a show command on a visible column gives true != true, so it is disabled;
          // once the column is hidden it becomes enabled.
          CanExecute = showMode != columnVisible;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
          if (showMode)
          {
            tree.ShowColumnByFieldName(fieldName);
          }
          else
          {
            tree.HideColumnByFieldName(fieldName);
          }
        }

        #region Unused

        /// <summary>
        /// Builds no script arguments or output; the command acts on the tree directly in
        /// OnExecute.
        /// </summary>
        public override ICommandArgs CreateCommandArgs()
        {
          return null;
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, System.Collections.Generic.IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
          return null;
        }

        #endregion
    }
}
