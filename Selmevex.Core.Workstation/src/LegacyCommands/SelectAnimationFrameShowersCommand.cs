/*
 * Two selection commands for the context animation frame: one selects the entities the frame
 * hides, the other those it shows. Both fetch the frame from the product by the context step id.
 * Both hand item building to the shared BuildNewSelectionEx helper and differ only in the entity
 * collection they pass.
 */
namespace Selmevex.Core.Workstation.LegacyCommands
{
    using Selmevex.Core.Framework.Documents;
    using System.Collections.Generic;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Framework.Factory;

    public class SelectAnimationFrameHidersCommand : AnimationChannelSelector
    {
        public override string CommandName
        {
            get { return "SelectAnimationFrameHiders"; }
        }

        public SelectAnimationFrameHidersCommand()
            : base("Select Hiding Occurrences", "Selects all occurrences being hidden by this frame.")
        {
        }

        protected override void BuildNewSelection(List<Framework.Utility.ISelectedItem> newSelection)
        {
            var frame    = Product.GetAnimationFrameById(this.contextStep);
            // Passes the frame's hide list to the shared helper.
            AnimationChannelSelector.BuildNewSelectionEx(newSelection, frame.EntitiesToHide);
        }
    }

    public class SelectAnimationFrameShowersCommand : AnimationChannelSelector
    {
        public override string CommandName
        {
            get { return "SelectAnimationFrameShowers"; }
        }

        public SelectAnimationFrameShowersCommand()
            : base("Select Showing Occurrences", "Selects all occurrences being shown by this frame.")
        {
        }

        protected override void BuildNewSelection(List<Framework.Utility.ISelectedItem> newSelection)
        {
            var frame    = Product.GetAnimationFrameById(this.contextStep);
            // Identical to the hiders command except that it passes EntitiesToShow.
            AnimationChannelSelector.BuildNewSelectionEx(newSelection, frame.EntitiesToShow);
        }
    }
}
