/*
 * Replaces the current selection with every occurrence in the product except the root.
 * SelectionLock is passed to the RenderPropertyListener base as its property name. The command
 * becomes enabled once a selection list is injected through the Selection parameter.
 */
using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class SelectAllCommand : RenderPropertyListener
    {
        public override string CommandName => "SelectAll";

        public SelectAllCommand()
            : base(new[] { "SelectionLock" },"Select All", "Select all entities")
        {
        }

        IBasicSelection selection;

        [CoreCommandParameter("Selection", "CoreSelectionList")]
        public IBasicSelection Selection
        {
            set
            {
                selection = value;
                // The only place here that sets CanExecute, because EvaluateCanExecute is empty,
                // so the enabled state tracks only whether a selection list is present.
                CanExecute = selection != null;
            }
        }

        protected virtual ICadProduct CadProduct => CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();

        protected override void OnExecute(Core.Framework.Documents.ProgressTracker progressTracker,
                                                object commandParameter)
        {
            var prod = CadProduct;
            // No document or product leaves the selection unchanged.
            if (prod == null) return;

            // Component occurrences become plain items keyed by their own id. Every other
            // occurrence is built with its parent's id as well, so it reads Parent.Id.
            selection.MakeCurrentSelection(prod.AllOccurrencesExceptRoot.Select(a => a is ICadComponentOccurrence ?
                                           (ISelectedItem)new SelectedItem(a.TypeOfEntity, a.Id) :
                                           new SelectedChildOccurrenceItem(a.TypeOfEntity, a.Parent.Id, a.Id)).ToArray());
        }

        protected override void EvaluateCanExecute()
        {
        }
    }
}
