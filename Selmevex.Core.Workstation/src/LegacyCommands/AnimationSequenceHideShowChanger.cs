/*
 * Shared body of the commands that show or hide selected occurrences in animation sequences.
 * Subclasses choose the sequences and the enablement rule, and the constructor fixes the target
 * visibility. Execution rewrites the show list of every non-null frame in those sequences and
 * records whether a collapsed assembly blocked an update. The script is regenerated only after a
 * clean run with at least one update. The post-execute step reports the collapsed-assembly case.
 */
namespace Selmevex.Core.Workstation.LegacyCommands
{
    using Selmevex.Core.Framework.Documents;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Component.UI.Implementation;
    using System.Windows;
    using Selmevex.Core.Component.UI.Interfaces.DataObjects;
    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Factory;

    public abstract class AnimationSequenceHideShowChanger : SelectedEntityWatcher
    {
        readonly bool newVisibility;
        bool isCollapsedAssemblyTargeted;

        protected abstract void EvaluateCanExecute();

        protected abstract IEnumerable<IAnimationSequence> GetAnimationsToModify();

        protected AnimationSequenceHideShowChanger(bool newVisibility, string displayText, string detailedDisplayText)
            : base(displayText, detailedDisplayText)
        {
            this.newVisibility = newVisibility;
        }

        protected override void OnSelectionChanged()
        {
            this.EvaluateCanExecute();
        }

        protected override void OnExecute(ProgressTracker progressTracker,  object commandParameter)
        {
            this.isCollapsedAssemblyTargeted = false;
            var doc = this.CadDocument;
            var updated = false;
            // The selection is copied to an array once, so every frame receives the same
            // occurrences.
            var occurrences = this.CurrentSelection.GetOccurrences().ToArray();
            // A single dictionary is passed to every EvaluatedNamedView built during this run.
            Dictionary<int, ICadOccurrence[]> partsLookupTable = new Dictionary<int, ICadOccurrence[]>();
            var plugInIds = new HashSet<int>(this.recipe.PlugInActions.Select(pluginAction => pluginAction.ActionId));

            foreach (var animation in GetAnimationsToModify())
            {
                foreach (var frame in animation.Frames)
                {
                    if (frame != null)
                    {
                        var namedView = new EvaluatedNamedView(frame.ContainedView, doc, partsLookupTable);

                        for (var i = 0; i < occurrences.Length; i++)
                        {
                            namedView.SetOccurrenceVisible(occurrences[i], this.newVisibility);
                        }
                        try
                        {
                            frame.ContainedView.UpdateViewShowList(doc,namedView, true, plugInIds);
                            updated = true;
                        }
                        catch (CannotTargetEntitiesUnderCollapsedAssemblyException)
                        {
                            // The break leaves only this sequence's frame loop. Its update counter
                            // is still incremented and later sequences are still processed, but
                            // the flag blocks regeneration below. For example, with two sequences
                            // where the second throws, the first is updated yet no regeneration
                            // happens.
                            this.isCollapsedAssemblyTargeted = true;
                            break;
                        }
                    }
                }
                animation.IncrementUpdateCounter();
            }
            // Regeneration runs only if no frame hit a collapsed assembly and at least one
            // UpdateViewShowList call returned.
            if (!this.isCollapsedAssemblyTargeted & updated)
            {
                this.recipe.RegenerateScript(ECadCommandType.CameraUpdate, ECadCommandType.CameraUpdate, progressTracker.CreateSubtracker());
            }
        }

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            if (this.isCollapsedAssemblyTargeted)
            {
                // Reads the flag set during execution, so the message appears even when other
                // frames were updated.
                userInputService.ShowErrorMessage("Cannot target individual entities under collapsed assemblies.");
            }
        }
    }
}
