/*
 * Applies a stored process plan to the CAD product. The first process-planning args are taken, and
 * every fingerprint in each step's scene info (visible occurrences, placements, part colours) is
 * resolved to a live entity. The results are wrapped in a ProcessPlanningInfo assigned to the
 * product, and the args' part add or remove associations are then applied to that same object.
 * Each fingerprint that cannot be resolved is skipped and recorded as a warning carrying that
 * fingerprint. RepairWarnings later uses those warnings to remove the fingerprints from the args
 * found by action id. The remaining fingerprint-maintenance overrides forward to every args in the
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class ProcessPlanningCmd : CadCommand
    {
        public ProcessPlanningCmd() : base("Process Planning", "Process Planning", 0, 0)
        {
        }

        public override ICommandArgs CreateCommandArgs()
        {
            return new ProcessPlanningCmdArgs(CommandName);
        }

        public override string CommandName => "ProcessPlanningCmd";

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList,
            ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            // Only the first args object is used. Cast throws if any element is not
            // ProcessPlanningCmdArgs. An empty list returns success and leaves the product
            // unchanged.
            var commandArgs = argsList.Cast<ProcessPlanningCmdArgs>().FirstOrDefault();
            if (commandArgs == null)
            {
                return CoreCommandOutputArgs.SucceededArgs;
            }

            var cadProduct = CadProduct;
            // With no product or no root assembly, the command fails without touching the product.
            if (cadProduct?.RootAssembly == null)
            {
                return new CoreCommandOutputArgs
                {
                    Success = false
                };
            }

            var toReturn = new CoreCommandOutputArgs
            {
                Success = true
            };
            // Resolved scene info per process step, keyed by the same step text as the source map.
            var evaluatedSceneInfo =
                new Dictionary<LinkingText, ProcessStepEvaluatedAdditionalSceneInfo>();
            foreach (var originalEntryValue in commandArgs.StepToAdditionalSceneInfoMap)
            {
                // The capacities match the stored counts, but the lists can end up shorter because
                // unresolved entries are skipped.
                var visibleOccList =
                    new List<ICadChildOccurrence>(originalEntryValue.Value.VisibleChildOccurrences.Length);
                var transformOccList =
                    new List<KeyValuePair<ICadComponentOccurrence, PlacementInfo>>(originalEntryValue.Value.PlacementInfo.Length);
                var colorOccList =
                    new List<KeyValuePair<ICadPartOccurrence, Color4f>>(originalEntryValue.Value.ColorInfo.Length);
                foreach (var id in originalEntryValue.Value.VisibleChildOccurrences)
                {
                    var newId = (ICadChildOccurrence)cadProduct.FindHideableEntityByFingerprint(id);
                    if (newId != null)
                    {
                        visibleOccList.Add(newId);
                    }
                    else
                    {
                        // SpecialData carries the unresolved fingerprint, and the problem's
                        // argument id is the action id. RepairWarnings depends on both to find and
                        // remove this entry.
                        toReturn.AddProblem(
                            new CommandArgumentProblems(commandArgs.ActionId, CommandName,
                                id.GetTargetName(), ECommandErrorClassification.Warning,
                                "Unable to resolve fingerprint of an annotation or supplemental geometry entity.")
                            {
                                SpecialData = id
                            });
                    }
                }

                foreach (var transformInfo in originalEntryValue.Value.PlacementInfo)
                {
                    var key = transformInfo.Key;
                    var newKey = (ICadComponentOccurrence)cadProduct.FindHideableEntityByFingerprint(key);
                    if (newKey != null)
                    {
                        transformOccList.Add(
                            new KeyValuePair<ICadComponentOccurrence, PlacementInfo>(newKey, transformInfo.Value));
                    }
                    else
                    {
                        toReturn.AddProblem(
                            new CommandArgumentProblems(commandArgs.ActionId, CommandName, key.GetTargetName(),
                                ECommandErrorClassification.Warning,
                                "Unable to resolve a placed occurrence fingerprint.")
                            {
                                SpecialData = key
                            });
                    }
                }

                foreach (var colorInfo in originalEntryValue.Value.ColorInfo)
                {
                    var key = colorInfo.Key;
                    // Colour targets are resolved with FindEntityByFingerprint, not with the
                    // hideable-entity lookup used for visibility and placement.
                    var newKey = (ICadPartOccurrence)cadProduct.FindEntityByFingerprint(key);
                    if (newKey != null)
                    {
                        colorOccList.Add(
                            new KeyValuePair<ICadPartOccurrence, Color4f>(newKey, colorInfo.Value));
                    }
                    else
                    {
                        toReturn.AddProblem(
                            new CommandArgumentProblems(commandArgs.ActionId, CommandName, key.GetTargetName(),
                                ECommandErrorClassification.Warning,
                                "Unable to resolve a colored part fingerprint.")
                            {
                                SpecialData = key
                            });
                    }
                }

                // The step's camera settings pass through unchanged. Only the occurrence
                // references are resolved.
                evaluatedSceneInfo.Add(originalEntryValue.Key,
                    new ProcessStepEvaluatedAdditionalSceneInfo(originalEntryValue.Value.CameraSettings,
                        visibleOccList.ToArray(),
                        transformOccList,
                        colorOccList.ToArray()));
            }

            // The info receives the result of Copy on the user-defined plan rather than the args'
            // own plan reference.
            var processPlanningInfo =
                new ProcessPlanningInfo(commandArgs.ProcessPlanTableId, commandArgs.UserDefinedProcessPlan.Copy(),
                    evaluatedSceneInfo);
            // The info is assigned to the product before the associations are applied, so the loop
            // below modifies the object the product already holds.
            cadProduct.ProcessPlanning = processPlanningInfo;
            // Item1 is the step text, Item2 the part fingerprint, and Item3 chooses between adding
            // and removing the association.
            foreach (var association in commandArgs.Associations)
            {
                var stepText = association.Item1;
                var addOrRemoveFingerprint = association.Item2;
                var occurrence = cadProduct.FindOccurrenceByFingerprint(addOrRemoveFingerprint);
                var shouldAdd = association.Item3;
                if (occurrence != null)
                {
                    processPlanningInfo.AddAssociation(stepText, occurrence, shouldAdd);
                }
                else
                {
                    toReturn.AddProblem(
                        new CommandArgumentProblems(commandArgs.ActionId, CommandName,
                            addOrRemoveFingerprint.GetTargetName(), ECommandErrorClassification.Warning,
                            "Unable to resolve a part add/remove fingerprint.")
                        {
                            SpecialData = addOrRemoveFingerprint
                        });
                }
            }

            // Unresolved fingerprints only add warnings, so Success stays true whenever this line
            // is reached.
            return toReturn;
        }

        public override void AddMissingFingerprintInformation(ICadProduct cadProduct)
        {
            foreach (ProcessPlanningCmdArgs argument in CommandArgsList)
            {
                argument.AddMissingFingerprintInformation(cadProduct);
            }
        }

        public override void FixFingerprintEntityIds(ICadProduct cadProduct)
        {
            foreach (ProcessPlanningCmdArgs argument in CommandArgsList)
            {
                argument.FixFingerprintEntityIds(cadProduct);
            }
        }

        /// <summary>
        /// Every problem passed in must hold an ICoreFingerprint in SpecialData and an ArgumentId
        /// that matches an action id of this command's args, because both are cast directly. Each
        /// fingerprint is then removed from the args it came from.
        /// </summary>
        public override void RepairWarnings(IList<CommandArgumentProblems> problemArguments, ICadDocument cadDocument,
            ICadScriptDocument recipe)
        {
            foreach (var argumentProblem in problemArguments)
            {
                var offendingFingerprint = (ICoreFingerprint)argumentProblem.SpecialData;
                var argument = (ProcessPlanningCmdArgs)GetCommandArgByActionId(argumentProblem.ArgumentId);
                argument.RemoveFingerprint(offendingFingerprint);
            }
        }
    }
}
