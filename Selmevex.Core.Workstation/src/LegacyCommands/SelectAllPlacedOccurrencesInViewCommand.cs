/*
 * Command that selects every occurrence with an entry in the context view's Placement, and is
 * enabled only for views the recipe defines.
 */
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class SelectAllPlacedOccurrencesInViewCommand : ViewChannelSelector
    {
        public override string CommandName => "SelectAllPlacedOccurrencesInView";

        public SelectAllPlacedOccurrencesInViewCommand() : base("Select Placed Occurrences", "Selects all placed occurrences in the view.")
        {
        }

        protected override bool OnEvaluateCanExecute(bool imported, INamedView view)
        {
          // An imported view, one the product has but the recipe does not, disables the command.
          return !imported;
        }

        protected override void BuildNewSelection(INamedView view, List<ISelectedItem> newSelection)
        {
          foreach (var pair in view.Placement)
          {
            // Placement keys are fingerprints; a key that no longer matches an occurrence is
            // skipped.
            var occurrence = Product.FindOccurrenceByFingerprint(pair.Key);
            if (occurrence != null)
            {
              newSelection.Add(new SelectedItem(occurrence.TypeOfEntity, occurrence.Id));
            }
          }
        }
    }
}
