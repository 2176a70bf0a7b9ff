/*
 * Shows the selected occurrences in every frame of every animation sequence in the recipe. It
 * reuses the shared show/hide logic with visibility set to true.
 */
namespace Selmevex.Core.Workstation.LegacyCommands
{
    using System.Collections.Generic;
    using System.Windows;
    using Selmevex.Core.Component.UI.Implementation;
    using Selmevex.Core.Component.UI.Interfaces.DataObjects;
    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Component.UI.Implementation.DataObjects;

    public class MakeVisibleInAllAnimationSequences : AnimationSequenceHideShowChanger
    {
        public override string CommandName
        {
            get { return "Trans_MakeVisibleInAllAnimationSequences"; }
        }

        public MakeVisibleInAllAnimationSequences()
            : base(true, "Show Selected Occurrences In ALL Animation Sequences",
                "Shows the selected occurrences in every frame of every animation sequence.")
        {
        }

        protected override void EvaluateCanExecute()
        {
            // Only a non-empty selection is needed here, with no context frame. The check is
            // re-run on each selection change.
            this.CanExecute = this.CurrentSelection.Count > 0;
        }

        protected override IEnumerable<IAnimationSequence> GetAnimationsToModify()
        {
            // Returns every sequence in the recipe, so each one has its frames rewritten and its
            // update counter incremented.
            return recipe.Animations;
        }
    }
}
