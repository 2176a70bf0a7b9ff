/*
 * Expands the selection to every occurrence of each part or assembly referenced by the selected
 * instances. Occurrences are gathered as dictionary keys so that one found through several
 * instances is added once, and the keys then become the new selection.
 */
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class SelectAllOccurrencesCommand : SelectedEntityWatcher
    {
        public override string CommandName => "SelectAllOccurrences";

        public SelectAllOccurrencesCommand()
            : base("Select All Instances", "Select all instances of the currently selected part or assembly")
        { }

        protected override void OnSelectionChanged()
        {
            CanExecute = CurrentSelection.IsAnyComponentOccurrenceSelected;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // The instances are copied into a list before the selection is replaced at the end.
            var instances = new List<ICadInstance>(CurrentSelection.GetInstances());

            // Only the keys are read, and every value is false. For example, two selected
            // instances of the same part add that part's occurrences just once.
            var newSelection = new Dictionary<ICadComponentOccurrence, bool>();
            foreach (var instance in instances)
                HandleInstance(instance, newSelection);

            CurrentSelection.MakeCurrentSelection(
                new List<ICadComponentOccurrence>(newSelection.Keys));
        }

        private void HandleInstance(ICadInstance inst, IDictionary<ICadComponentOccurrence, bool> newSelection)
        {
            // A null instance maps to the product's root occurrence, which is then added to the
            // selection.
            if (inst == null)
            {
                newSelection[CadProduct.RootOccurrence] = false;
                return;
            }

            // Each occurrence of the referenced part or assembly is added, including ones not
            // currently selected.
            foreach (var occ in inst.ReferencedEntity.Occurrences)
                newSelection[occ] = false;
        }
    }
}
