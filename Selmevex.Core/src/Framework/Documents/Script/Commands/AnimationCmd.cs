/*
 * Keeps the product's animation sequences in step with the recipe. For each argument set, a
 * sequence whose update counter differs from the product's count gets every frame's view refreshed
 * and is written back into the product. The product's sequences are then reordered to follow the
 * argument order. RepairWarnings reruns the same pass with the refresh forced for every sequence.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class AnimationCmd : CadCommand
    {
        public AnimationCmd() : base("AnimationCmd", "", 0, 0)
        {
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument document, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            return UpdateAnimations(argsList, false);
        }

        /// <summary>
        /// Returns success without doing anything when no product is loaded. Problems from all
        /// frame refreshes collect in one result.
        /// </summary>
        private ICommandOutputArgs UpdateAnimations(IEnumerable<ICommandArgs> argsList, bool isUpdateRecipe)
        {
            if (CadProduct == null)
                return CoreCommandOutputArgs.SucceededArgs;

            ICommandOutputArgs updateAnimationArgs = new CoreCommandOutputArgs() { Success = true };

            List<AnimationSequenceId> sequenceOrdering = new List<AnimationSequenceId>();

            foreach (AnimationCmdArgs args in argsList)
            {
                IAnimationSequence seq = args.Sequence;
                // Every sequence joins the ordering, including ones that need no refresh. For
                // example, argument sets for A, B and C give the order A, B, C.
                sequenceOrdering.Add(args.Sequence.Id);

                int currentUpdateCount = CadProduct.GetAnimationUpdateCount(seq.Id);

                if (seq.UpdateCounter != currentUpdateCount || isUpdateRecipe)
                {
                    // if the counter does not line up, we are dirty and need to run
                    foreach (IAnimationFrame frame in seq.Frames)
                    {
                        // Null frames are skipped. The result is passed by reference so each view
                        // can add its problems.
                        frame?.ContainedView.Refresh(CadProduct, args,ref updateAnimationArgs, isUpdateRecipe);
                    }

                    // since we have updated, set our values correctly. copy this back into the product.
                    CadProduct.ReplaceAnimation(seq.DeepCopy(CoreToolkitFactory.Instance.GetCadDocument()));
                }
            }

            CadProduct.OrderAnimations(sequenceOrdering);

            return updateAnimationArgs;
        }

        public override CommandSets.ICommandArgs CreateCommandArgs()
        {
            return new AnimationCmdArgs(CommandName);
        }

        public override string CommandName => "AnimationCmd";

        /// <summary>
        /// Forwards to each argument set. The loop's cast throws if the list holds another argument
        /// type.
        /// </summary>
        public override void FixFingerprintEntityIds(ICadProduct cadProduct)
        {
            foreach (IAnimationCmdArgs args in CommandArgsList)
            {
                args.FixFingerprintEntityIds(cadProduct);
            }
        }

        public override void AddMissingFingerprintInformation(ICadProduct cadProduct)
        {
            foreach (IAnimationCmdArgs args in CommandArgsList)
            {
                args.AddMissingFingerprintInformation(cadProduct);
            }
        }

        /// <summary>
        /// Ignores the problem list and discards the result of the forced refresh.
        /// </summary>
        public override void RepairWarnings(System.Collections.Generic.IList<CommandArgumentProblems> problemArguments, ICadDocument cadDocument, ICadScriptDocument recipe)
        {
            UpdateAnimations(CommandArgsList, true);
        }
    }
}
