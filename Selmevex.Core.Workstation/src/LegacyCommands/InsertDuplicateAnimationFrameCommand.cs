/*
 * Duplicates the animation frame identified by contextStep at its own position, naming the copy
 * after the frame's contained view, and then regenerates the script with ANIMATION as both
 * command-type bounds.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands {
    /// <summary>
    /// Command for inserting a duplicate animation frame at the location of the context frame.
    /// </summary>
    public class InsertDuplicateAnimationFrameCommand : AnimationFrameManipulator {
        public override string CommandName {
            get { return "InsertDuplicateAnimationFrame"; }
        }

        public InsertDuplicateAnimationFrameCommand()
            : base("Insert Duplicate Frame", "Inserts a duplicate animation frame at the location of the selected frame.") {
        }

        protected override bool OnEvaluateCanExecute() {
            // Requires a valid context step that the recipe resolves to a frame; OnExecute
            // dereferences that frame without further checks.
            return (contextStep != ViewId.InvalidId && recipe.GetAnimationFrameById(contextStep) != null);
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter) {
            IAnimationSequence animation = recipe.GetAnimationByStepId(contextStep);
            IAnimationFrame frame = animation.GetFrame(contextStep);

            // The recipe generates the duplicate's name from the source frame's contained view
            // name.
            animation.InsertDuplicateFrame(contextStep, recipe.GenerateDuplicateAnimationFrameName(frame.ContainedViewName));

            recipe.RegenerateScript(ECadCommandType.ANIMATION, ECadCommandType.ANIMATION, progressTracker.CreateSubtracker());
        }
    }
}
