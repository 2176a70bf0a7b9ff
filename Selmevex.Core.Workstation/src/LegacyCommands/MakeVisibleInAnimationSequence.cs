/*
 * Makes the selected occurrences visible in every frame of the single animation sequence that
 * contains the context animation frame. It reuses the shared show/hide logic with visibility set
 * to true.
 */
namespace Selmevex.Core.Workstation.LegacyCommands
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using Selmevex.Core.Component.UI.Implementation;
    using Selmevex.Core.Component.UI.Interfaces.DataObjects;
    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Component.UI.Implementation.DataObjects;

    public class MakeVisibleInAnimationSequence : AnimationSequenceHideShowChanger
    {
        /// <summary>
        /// Set through the bound parameter and compared with ViewId.InvalidId in the enablement
        /// check.
        /// </summary>
        ViewId contextAnimationFrame;

        public override string CommandName
        {
            get { return "MakeVisibleInAnimationSequence"; }
        }

        public MakeVisibleInAnimationSequence()
            : base(true, "Show Selected Occurrences In This Animation Sequence",
                "Makes the selected occurrences visible in the active animation sequence.")
        {
        }

        [CoreCommandParameter(CommandParameterName.ContextAnimationFrame, CommandInputBindingName.ContextAnimationFrame)]
        public ViewId ContextAnimationFrame
        {
            set
            {
                this.contextAnimationFrame = value;
                this.EvaluateCanExecute();
            }
        }

        protected override void EvaluateCanExecute()
        {
            // Needs both a valid context frame and a non-empty selection. The check re-runs when
            // either the frame or the selection changes.
            this.CanExecute = this.contextAnimationFrame != ViewId.InvalidId && this.CurrentSelection.Count > 0;
        }

        protected override IEnumerable<IAnimationSequence> GetAnimationsToModify()
        {
            // The sequence is looked up by the context frame's id. The change therefore reaches
            // every frame of that sequence, not only the one in context.
            return new List<IAnimationSequence> { this.recipe.GetAnimationByStepId(this.contextAnimationFrame) };
        }
    }
}
