/*
 * Builds a selection of the occurrences that move in the context animation frame, with one entry
 * per placement record that names an occurrence.
 */
namespace Selmevex.Core.Workstation.LegacyCommands
{
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Factory;
    using Selmevex.Core.Framework.Utility;
    using System.Collections.Generic;
    using Selmevex.Core.Component.UI.Implementation;
    using Selmevex.Core.Component.UI.Interfaces.DataObjects;
    using Selmevex.Core.Framework.Documents.Script;
    using Selmevex.Core.Framework.CommandSets;
    using System.Windows;

    public class SelectAnimationFrameMoversCommand : AnimationChannelSelector
    {
        public override string CommandName
        {
            get { return "SelectAnimationFrameMovers"; }
        }

        public SelectAnimationFrameMoversCommand()
            : base("Select Moving Occurrences", "Selects all moving occurrences in the frame.")
        {
        }

        protected override void BuildNewSelection(List<Framework.Utility.ISelectedItem> newSelection)
        {
            // The frame is fetched from the product using the inherited context step id.
            var frame = Product.GetAnimationFrameById(this.contextStep);
            foreach (var placement in frame.PlacementData)
            {
                var occurrence = placement.Occurrence;
                // A placement without an occurrence adds nothing. Every other placement becomes a
                // selected item keyed by its entity type and id.
                if (occurrence != null)
                {
                    newSelection.Add(new SelectedItem(occurrence.TypeOfEntity, occurrence.Id));
                }
            }
        }
    }
}
