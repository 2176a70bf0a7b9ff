/*
 * Command that replaces the current selection with the entities listed in the context view's
 * EntitiesToShow. It resolves each fingerprint through the product and turns the entity into a
 * plain or child selection item depending on its type.
 */
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{

    public class SelectAllHiddenEntitiesInViewCommand : ViewChannelSelector
    {
        public override string CommandName => "SelectAllHiddenEntitiesInView";

        public SelectAllHiddenEntitiesInViewCommand() : base("Select Hidden Entities", "Selects all hidden entities in the view.")
        {
        }

        protected override bool OnEvaluateCanExecute(bool imported, INamedView view)
        {
          // Each evaluation replaces the label given to the constructor, and the command is
          // enabled for imported and recipe views alike.
          DisplayText = "Select Member Entities";
          return true;
        }

        protected override void BuildNewSelection(INamedView view, List<ISelectedItem> newSelection)
        {
          foreach (var fingerprintsToShow in view.EntitiesToShow)
          {
            var entity = Product.FindHideableEntityByFingerprint(fingerprintsToShow);
            // A fingerprint that resolves to nothing or to another type adds no item; GDT and
            // other child occurrences are selected through their parent's id plus their own.
            if (entity is ICadComponentOccurrence occurrence)
            {
              newSelection.Add(new SelectedItem(occurrence.TypeOfEntity, entity.Id));
            }
            else if (entity is ICadGdtOccurrence gdt)
            {
              newSelection.Add(new SelectedChildOccurrenceItem(gdt.TypeOfEntity, gdt.Parent.Id, gdt.Id));
            }
            else if(entity is ICadDisplayableChildOccurrence child)
            {
              newSelection.Add(new SelectedChildOccurrenceItem(child.TypeOfEntity, child.Parent.Id, child.Id));
            }
          }
        }
    }
}
