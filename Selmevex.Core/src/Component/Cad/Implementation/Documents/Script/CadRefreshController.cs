/*
 * Records command args (stickers) into a CAD script document and replays the affected part of the
 * script so the CAD product is regenerated. Edits go through ModifyAndRegenerate. It either
 * replays at once or, between BeginUpdate and EndUpdate, only widens a pending command-type range
 * that EndUpdate replays in one pass. Clearing reverts args on entities. Restructure clears
 * recurse through dependent actions and orphaned components, and fast clearing batches reverts
 * into a separate script that runs before the batched replay. Copying a part or assembly adds a
 * restructure copy action, then copies the source's stickers, instance creations and GD&T stickers
 * onto the new component, stopping at the first failure. The suppression flag, markers, revert
 * script and id dictionary are instance state shared across calls, so the Begin/End pairs must be
 * called in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.CommandSets;
using Selmevex.Core.Component.Cad.Interfaces.CommandSets;
using Selmevex.Core.Component.Cad.Interfaces.CommandSets.Docs;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Script;
using Selmevex.Core.Component.Cad.Interfaces.Toolkits;
using Selmevex.Core.Framework.Implementation.CommandSets;
using Selmevex.Core.Framework.Implementation.Factory;
using Selmevex.Core.Framework.Implementation.Logging.Documents;
using Selmevex.Core.Framework.Interfaces.CommandSets;
using Selmevex.Core.Framework.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.Factory;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;

namespace Selmevex.Core.Component.Cad.Implementation.Documents.Script
{
    /// <summary>
    /// Holds batching state in instance fields, so one Begin/End sequence at a time per instance;
    /// the rest of the work goes to the script document passed into each call.
    /// </summary>
    public class CadRefreshController : ICadRefreshController
    {
        #region Private helper methods 

        /// <summary>
        /// Resolves the toolkit from the factory on every call; returns null when the
        /// RecipeComponentFactory toolkit is not an ICadToolkit.
        /// </summary>
        private static ICadDocument GetCadDocument() 
        {
            var toolkit = CoreToolkitFactory.Instance.GetToolkit(EFactoryTypes.RecipeComponentFactory) as ICadToolkit;
            ICadDocument cadDocument = null;
            if (toolkit != null)
            {
                cadDocument = toolkit.GetCadDocument();
            }
            return cadDocument;
        }    

        /// <summary>
        /// Looked up again on every access and null when no CAD document is available, so
        /// consecutive reads in one method may query the factory several times.
        /// </summary>
        private static ICadProduct CadProduct
        {
            get
            {
                var cadDocument = GetCadDocument();
                if (cadDocument != null)
                {
                    return cadDocument.GetProduct();
                }
                return null;
            }
        }

        /// <summary>
        /// Casts the factory singleton to ICommandSetProvider, which throws InvalidCastException if
        /// it does not implement that interface, and fetches the set named "Selmevex Cad".
        /// </summary>
        public static ICommandSet GetCadCommandSet()
        {
            return ((ICommandSetProvider) CoreToolkitFactory.Instance).GetCommandSet("Selmevex Cad");
        }

        #endregion 

        #region Private fields 

        /// <summary>
        /// Backing field for the lazily created restructure command used by the copy methods.
        /// </summary>
        private IRestructureProductCmd xRestructureProductCommand;
        /// <summary>
        /// Created on first access from the "Selmevex Cad" command set and cached for the life of
        /// this controller; the "as" cast leaves it null if the new instance is not an
        /// IRestructureProductCmd.
        /// </summary>
        private IRestructureProductCmd RestructureProductCommand
        {
            get
            {
                if (xRestructureProductCommand == null)
                {
                    ICommandSet cadCommandSet = ((ICommandSetProvider)CoreToolkitFactory.Instance).GetCommandSet("Selmevex Cad");
                    xRestructureProductCommand = cadCommandSet.GetNewCommandInstance("RestructureProductCmd") as IRestructureProductCmd;
                }
                return xRestructureProductCommand;
            }
        }



        /// <summary>
        /// True between BeginUpdate and EndUpdate; while set, ModifyAndRegenerateCommon only widens
        /// the markers instead of replaying.
        /// </summary>
        private bool suppressRegeneration;
        /// <summary>
        /// Lowest command type edited while suppressed; compared with "&lt;", so it relies on the
        /// enum's ordering matching script order.
        /// </summary>
        private ECadCommandType suppressedUpstreamMarker;
        /// <summary>
        /// Highest downstream limit requested while suppressed; only ever raised by
        /// TrackUpstreamAndDownstreamMarkers.
        /// </summary>
        private ECadCommandType suppressedDownstreamMarker;

        /// <summary>
        /// Collects revert args between BeginFastClearAction and EndFastClearAction; null outside
        /// that window.
        /// </summary>
        private ICadScriptDocument revertScript;
        /// <summary>
        /// ActionIds already queued for revert in the current fast-clear batch, used to skip
        /// repeats.
        /// </summary>
        private Dictionary<int, ICommandArgs> revertedActionsIds;

        #endregion 

        #region ICadRefreshController

        /// <summary>
        /// Starts an empty range: upstream begins at TopOfCmdList and can only move down,
        /// downstream begins at Invalid and can only move up. Calling it again discards any range
        /// collected so far.
        /// </summary>
        public void BeginUpdate()
        {
            suppressRegeneration = true;
            suppressedUpstreamMarker = ECadCommandType.TopOfCmdList;
            suppressedDownstreamMarker = ECadCommandType.Invalid;
        }

        /// <summary>
        /// Clears the flag before replaying, so edits made after this call regenerate at once. The
        /// replay runs from the lowest edited command type to the highest downstream limit recorded
        /// since BeginUpdate, with a null entity list.
        /// </summary>
        public IScriptOutputArgs EndUpdate(ICadScriptDocument scriptDocument, ProgressTracker progressTracker)
        {
            suppressRegeneration = false;
            var replayScript = scriptDocument.PrepareReplayScript(suppressedUpstreamMarker, suppressedDownstreamMarker, null);
            return replayScript.ExecuteScript(progressTracker);
        }

        /// <summary>
        /// StickerDelete removes the arg from the document and every other mode adds it; the common
        /// path then replays now or just records the range, depending on BeginUpdate/EndUpdate.
        /// </summary>
        public IScriptOutputArgs ModifyAndRegenerate(IFingerprintBasedArgs cmdArgAction, 
                                                     List<ICadEntity> selectedEntities, 
                                                     EStickerType stickerMode,
                                                     ECadCommandType downstreamMarker,
                                                     ICadScriptDocument scriptDocument)
        {
            if (stickerMode == EStickerType.StickerDelete)
            {
                scriptDocument.RemoveCommandArg(cmdArgAction); 
            }
            else
            {
                scriptDocument.AddCommandArg(cmdArgAction);  
            }

            return ModifyAndRegenerateCommon(stickerMode, scriptDocument, cmdArgAction, downstreamMarker, selectedEntities);
        }

        /// <summary>
        /// Same flow as ModifyAndRegenerate; only the add branch differs, calling the document's
        /// add method that skips the matching-arg check. Removal is identical.
        /// </summary>
        public IScriptOutputArgs ModifyAndRegenerateWithoutCheckingForMatchingCommandArg(IFingerprintBasedArgs cmdArgAction,
                                                                                          List<ICadEntity> selectedEntities,
                                                                                          EStickerType stickerMode,
                                                                                          ECadCommandType downstreamMarker,
                                                                                          ICadScriptDocument scriptDocument)
        {
            if (stickerMode == EStickerType.StickerDelete)
            {
                scriptDocument.RemoveCommandArg(cmdArgAction);
            }
            else
            {
                scriptDocument.AddCommandArgWithoutCheckingForMatchingCommandArg(cmdArgAction);
            }

            return ModifyAndRegenerateCommon(stickerMode, scriptDocument, cmdArgAction, downstreamMarker, selectedEntities);
        }

        /// <summary>
        /// The document has already been edited by the caller; this only decides whether to replay
        /// now. While suppressed it returns SucceededArgs without executing anything.
        /// </summary>
        private IScriptOutputArgs ModifyAndRegenerateCommon(EStickerType stickerMode,
                                                            ICadScriptDocument scriptDocument,
                                                            IFingerprintBasedArgs cmdArgAction,
                                                            ECadCommandType downstreamMarker,
                                                            IEnumerable<ICadEntity> selectedEntities)
        {
            IScriptOutputArgs success = CoreScriptOutputArgs.SucceededArgs;
            if (suppressRegeneration)
            {
                TrackUpstreamAndDownstreamMarkers(cmdArgAction, downstreamMarker);
            }
            else
            {
                success = Regenerate(stickerMode, cmdArgAction, selectedEntities, downstreamMarker, scriptDocument);
            }
            return success; 
        }

        /// <summary>
        /// Example: after BeginUpdate, edits of types A and then B with B before A in the enum
        /// leave upstream at B. Downstream ends at whichever of their downstream limits is larger.
        /// </summary>
        private void TrackUpstreamAndDownstreamMarkers(ICadCommandArgs cmdArgAction, ECadCommandType downstreamMarker)
        {
            if (cmdArgAction.CadCommandType < suppressedUpstreamMarker)
            {
                suppressedUpstreamMarker = cmdArgAction.CadCommandType;
            }
            if (downstreamMarker > suppressedDownstreamMarker)
            {
                suppressedDownstreamMarker = downstreamMarker;
            }
        }

        /// <summary>
        /// Static, so it ignores the suppression flag: callers such as RevertActionOnEntity replay
        /// at once even inside BeginUpdate/EndUpdate. It builds the edited command's snippet,
        /// replays from the next command in order down to downstreamMarker for the given entities,
        /// and runs the edited snippet first.
        /// </summary>
        private static IScriptOutputArgs Regenerate(EStickerType stickerMode,
                                                    IFingerprintBasedArgs cmdArgAction,
                                                    IEnumerable<ICadEntity> selectedEntities,
                                                    ECadCommandType downstreamMarker,
                                                    ICadScriptDocument scriptDocument)
        {
            var cmd = PrepareCadDocumentEdit(cmdArgAction, stickerMode, selectedEntities, scriptDocument);

            // The command that we edited may not be the one that should start off the replay script
            // since it may only cover entities that were included in selectedEntities
            var replayCommand = scriptDocument.GetNextCommandInOrder(cmd.CadCommandType);
            var snippetsToExecute = scriptDocument.PrepareReplayScript(replayCommand, downstreamMarker, selectedEntities);
            snippetsToExecute.InsertAtBeginning(cmd);   // Make sure the edited command is executed too

            // A fresh tracker is used, so progress from this replay is not reported to any
            // caller's tracker.
            return snippetsToExecute.ExecuteScript(new ProgressTracker());
        }

        /// <summary>
        /// If RemoveCommandArg hands back a fingerprint-based arg, that stored arg drives the
        /// regeneration; otherwise the passed arg is used. Replay is limited to the one entity and
        /// runs down to PostPartAssembly, and its result is discarded.
        /// </summary>
        private static void RevertActionOnEntity(IFingerprintBasedArgs revertAction, ICadDagBase entity, ICadScriptDocument scriptDocument)
        {
            var output = scriptDocument.RemoveCommandArg(revertAction);
            var outputAsFingerprintArgs = output as IFingerprintBasedArgs;
            Regenerate(EStickerType.StickerDelete, outputAsFingerprintArgs ?? revertAction, new List<ICadEntity>() { entity }, ECadCommandType.PostPartAssembly, scriptDocument);
        }

        /// <summary>
        /// This method clears all args associated with an entity by looping through each cmd arg that is associated
        /// with that entity, backwards from the last one to the first one, so that reverting one arg does not
        /// disturb the indexes of the args not yet visited.
        /// </summary>        
        private static void RevertAllActionsOnEntity(ICadDagBase entity, ICadProduct cadProduct, ICadScriptDocument scriptDocument)
        {
            // The list is read once, before any revert changes the document.
            var revertActionsList = scriptDocument.GetCommandArgsForEntity(entity, cadProduct);
            for (int i = revertActionsList.Count - 1; i >= 0; i--)
            {
                RevertActionOnEntity(revertActionsList[i], entity, scriptDocument);
            }
        }

        /// <summary>
        /// Restructure clears take their own path and return early. For other commands, a blank arg
        /// from the first command with that name is stamped with the entity's fingerprint and
        /// reverted, so RemoveCommandArg must locate the stored arg from the command and
        /// fingerprint alone. Nothing happens if no such command exists.
        /// </summary>
        public void ClearActionOnEntity(string commandName, ICadDagBase entity, ICadScriptDocument scriptDocument)
        {
            // Clear restructure 
            if (commandName == "RestructureProductCmd")
            {
                ClearAllRestructureActionsOnEntity(entity, scriptDocument);
                return;
            }

            // We are trying to revert all commands of type cmdType that influence the passed entity
            var command = scriptDocument.FindFirstCommandWithName(commandName) as ICadCommand;
            if (command != null)
            {
                // The cast throws InvalidCastException if the command's args are not
                // fingerprint-based.
                var actionToRevert = (IFingerprintBasedArgs)command.CreateCommandArgs();
                actionToRevert.Fingerprint = entity.Fingerprint;
                RevertActionOnEntity(actionToRevert, entity, scriptDocument);
            }
        }

        /// <summary>
        /// Batched variant: every arg of the named command type on the entity is queued through the
        /// fast-clear trio, so the reverts run first and one replay follows. Unlike the other
        /// overload it has no special handling for RestructureProductCmd.
        /// </summary>
        public void ClearActionOnEntity(string commandName, ICadEntity entity, ICadScriptDocument recipe, ProgressTracker progressTracker)
        {
            // Find all actions with the passed entity as target 
            var cmdType = CadCommandNames.GetCommandEnumFromStringName(commandName);
            IList<IFingerprintBasedArgs> actions = recipe.GetCommandArgsForCommandTypeAndEntity(cmdType, entity, CadProduct);

            // Revert all actions
            BeginFastClearAction(recipe);
            foreach (IFingerprintBasedArgs action in actions)
            {
                FastClearAction(recipe, action);
            }
            EndFastClearAction(recipe, progressTracker);
        }
        
        /// <summary>
        /// Must come before FastClearAction and EndFastClearAction, which dereference the fields
        /// created here. The revert script shares the recipe's event broker, and BeginUpdate resets
        /// the replay range for this batch.
        /// </summary>
        public void BeginFastClearAction(ICadScriptDocument recipe)
        {
            revertedActionsIds = new Dictionary<int, ICommandArgs>();
            revertScript = new CadScriptDocument { EventBroker = recipe.EventBroker };
            BeginUpdate();
        }

        /// <summary>
        /// The range is widened before the duplicate check, so even a skipped arg extends it down
        /// to PostPartAssembly. The clone goes into the revert script in ReplayWithRevert mode and
        /// the original leaves the recipe. A later arg with an ActionId already seen is neither
        /// queued nor removed.
        /// </summary>
        public void FastClearAction(ICadScriptDocument recipe, ICadCommandArgs arg)
        {
            TrackUpstreamAndDownstreamMarkers(arg, ECadCommandType.PostPartAssembly);
            var revertArg = (ICadCommandArgs)arg.Clone();
            revertArg.ExecuteMode = EExecuteType.ReplayWithRevert;
            if (!revertedActionsIds.ContainsKey(revertArg.ActionId))
            {
                revertScript.AddCommandArgWithoutCheckingForMatchingCommandArg(revertArg);
                recipe.RemoveCommandArg(arg);
                revertedActionsIds.Add(revertArg.ActionId, revertArg);
            }
        }

        /// <summary>
        /// Splits progress into two items (revert script, then replay) when reverts were queued,
        /// otherwise one (replay only). Queued reverts execute before EndUpdate replays the recipe
        /// over the range tracked by FastClearAction. Neither execution result is returned.
        /// </summary>
        public void EndFastClearAction(ICadScriptDocument recipe, ProgressTracker progressTracker)
        {
            if (revertScript.CommandCount > 0)
            {
                progressTracker.Init(2);
                revertScript.ExecuteScript(progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }
            else
            {
                progressTracker.Init(1);
            }
            // Cleared before the replay, so a further FastClearAction needs a new
            // BeginFastClearAction first.
            revertScript = null;
            revertedActionsIds = null;
            EndUpdate(recipe, progressTracker.CreateSubtracker());
            progressTracker.FinishedItem();
        }

        /// <summary>
        /// NoRestructureAction acts as "no filter", so every restructure action on the entity is
        /// cleared. For an instance, DeleteCopiedAssembly actions on its referenced assembly are
        /// cleared too. The orphan sweep can call back into ClearActionOnEntity and so into this
        /// method, so clearing cascades until no orphan is left.
        /// </summary>
        private void ClearAllRestructureActionsOnEntity(ICadDagBase entity, ICadScriptDocument scriptDocument)
        {
            ClearMatchingRestructureActionsOnEntity(entity, ERestructureAction.NoRestructureAction, CadProduct, scriptDocument);

            // If this is an instance of an assembly, make sure to clear those restructure actions as well
            var instance = entity as ICadInstance;
            ICadAssembly refAssembly = null;
            if (instance != null)
            {
                refAssembly = instance.ReferencedAssembly;
            }
            if (refAssembly != null)
            {
                ClearMatchingRestructureActionsOnEntity(refAssembly, ERestructureAction.DeleteCopiedAssembly, CadProduct, scriptDocument);
            }

            RemoveOrphanedUserCreatedComponents(scriptDocument);
        }

        /// <summary>
        /// The explicitly typed foreach casts each returned arg to IRestructureProductCmdArgs and
        /// throws InvalidCastException on any other kind. Each match is cleared together with its
        /// dependents.
        /// </summary>
        public void ClearMatchingRestructureActionsOnEntity(ICadDagBase entity, ERestructureAction actionFilter, ICadProduct cadProduct, ICadScriptDocument scriptDocument)
        {
            var runnerCommands = scriptDocument.GetCommandArgsForCommandTypeAndEntity(ECadCommandType.Restructure, entity, cadProduct);
            foreach (IRestructureProductCmdArgs restructureAction in runnerCommands)
            {
                // If the actionFilter is NoRestructureAction, then clear all restructure actions on this entity and everything that depends on it  
                // If the restructure action is in the list of those possibilities, revert the command

                if (actionFilter == ERestructureAction.NoRestructureAction || restructureAction.RestuctureAction == actionFilter)
                {
                    ClearRestructureActionOnEntity(restructureAction, entity, scriptDocument);
                }
            }
        }

        /// <summary>
        /// Dependent entities are collected before anything is reverted, so they reflect the state
        /// before this clear. Downstream restructure actions are cleared first, depth-first,
        /// through recursion. Then a create-entity action reverts every action on each dependent
        /// and on the target, which includes this action; any other action reverts only itself.
        /// </summary>
        private void ClearRestructureActionOnEntity(IRestructureProductCmdArgs action, ICadDagBase targetEntity, ICadScriptDocument scriptDocument)
        {
            IEnumerable<ICadEntity> reverseDependents = scriptDocument.FindAllDependentEntities(targetEntity, CadProduct);

            // First, clear ALL restructure actions that depend on entity being reverted
            var restructure = (IRestructureProductCmd)scriptDocument.FindFirstCommandWithName("RestructureProductCmd");
            if (restructure != null)
            {
                // Find all dependent restructure actions, then the affected entities that insert them
                foreach (IRestructureProductCmdArgs dependentAction in restructure.GetDownstreamDependencies(action))
                {
                    // A dependent action whose fingerprint no longer resolves to an entity is
                    // skipped.
                    var dependentEntity = CadProduct.DagEntityByFingerprint(dependentAction.Fingerprint);
                    if (dependentEntity != null)
                    {
                        ClearRestructureActionOnEntity(dependentAction, dependentEntity, scriptDocument);
                    }
                }
            }

            if (action.IsCreateEntityAction)
            {
                foreach (ICadEntity entity in reverseDependents)
                {
                    RevertAllActionsOnEntity((ICadDagBase)entity, CadProduct, scriptDocument);
                }
                RevertAllActionsOnEntity(targetEntity, CadProduct, scriptDocument);
            }
            else
            {
                RevertActionOnEntity(action, targetEntity, scriptDocument);
            }
        }

        /// <summary>
        /// Returns false at once when no entity has restructure actions. The occurrence tree is
        /// rebuilt first so UseCount reflects the current structure. A component counts as orphaned
        /// when it is unused and no copy action names it as a source. Returns true if at least one
        /// was cleared; entries that are not components are ignored.
        /// </summary>
        public bool RemoveOrphanedUserCreatedComponents(ICadScriptDocument scriptDocument)
        {
            var entitiesToArg = scriptDocument.GetAllEntitiesWithActions(ECadCommandType.Restructure, CadProduct);
            if (entitiesToArg.Count == 0)
            {
                return false;
            }

            var removed = false;
            if (CadProduct != null)
            {
                CadProduct.RebuildOccurrenceTree();
            }

            foreach (var item in entitiesToArg)
            {
                var component = item.Key as ICadDagComponent;
                if (component != null && component.UseCount == 0 && ThereAreNoDependentCopies(component, scriptDocument))
                {
                    // e.g. Create part, create instance, cut
                    ClearActionOnEntity("RestructureProductCmd", component, scriptDocument);
                    removed = true;
                }
            }
            return removed;
        }

        /// <summary>
        /// Scans every arg of the first RestructureProductCmd and returns false at the first
        /// CopyPart or CopyAssembly whose source fingerprint equals the component's. Returns true
        /// when there is no such arg or no restructure command at all.
        /// </summary>
        private static bool ThereAreNoDependentCopies(ICadDagComponent component, ICadScriptDocument cadScriptDocument)
        {
            var restructureCmd = (IRestructureProductCmd)cadScriptDocument.FindFirstCommandWithName("RestructureProductCmd");
            if (restructureCmd != null)
            {
                foreach (IRestructureProductCmdArgs restructureAction in restructureCmd.CommandArgsList)
                {
                    var action = restructureAction.RestuctureAction;
                    if (action == ERestructureAction.CopyPart
                        && restructureAction.CopyPart_SourcePartFP.Equals(component.Fingerprint))
                    {
                        return false;   // Found a copied part that depended on this one
                    }
                    if(action == ERestructureAction.CopyAssembly
                        && restructureAction.CopyAssembly_SourceAssemblyFP.Equals(component.Fingerprint))
                    {
                        return false;   // Found a copied assembly that depended on this one 
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Copies each action on the source entity onto the target entity, adding and replaying the copies
        /// one at a time in order.
        /// </summary>
        public IScriptOutputArgs CopyStickersToEntity(ICadEntity sourceEntity, ICadEntity targetEntity, ICadScriptDocument scriptDocument)
        {
            // A null source is only logged; the method carries on to look up its args.
            if (sourceEntity == null)
                LoggingDocument.LogError("CopyStickersToEntity:  sourceEntity == null");
            if (targetEntity == null)
            {
                LoggingDocument.LogError("CopyStickersToEntity:  targetEntity == null");
                return CoreScriptOutputArgs.FailedArgs.WithMessage("CopyStickersToEntity:  targetEntity == null");
            }

            // Single-entity list passed as the selected entities, so each replay is limited to the
            // target.
            var documentList = new List<ICadEntity> { targetEntity };

            IList<IFingerprintBasedArgs> argList = scriptDocument.GetCommandArgsForEntity(sourceEntity, CadProduct);

            if (argList == null)
                LoggingDocument.LogError("CopyStickersToEntity:  argList == null");

            // Returned unchanged when every arg is skipped or the list is empty.
            IScriptOutputArgs success = new CoreScriptOutputArgs{ Success=true }; 
            foreach (IFingerprintBasedArgs originalArg in argList)
            {
                if (originalArg == null)
                    LoggingDocument.LogError("CopyStickersToEntity:  args == null");

                var restructureAction = originalArg as IRestructureProductCmdArgs;
                // Restructure args that forbid copying are skipped, as are create-instance args;
                // for assemblies those are handled by CopyAllInstanceStickers.
                if (restructureAction != null)
                {
                    if (!restructureAction.AllowCopyToNewEntity)
                    {
                        continue;
                    }

                    if (restructureAction.IsCreateInstanceAction)
                    {
                        // Restructure actions involve creating or copying components and instances, but 
                        // because there may be multiple instances of a component in an assembly, we need to 
                        // check on our own whether the right instances exist in the new assembly 
                        continue;
                    }
                }

                var copiedArgs = (IFingerprintBasedArgs)originalArg.Clone();
                if (copiedArgs == null)
                    LoggingDocument.LogError("CopyStickersToEntity:  copiedArgs == null");

                // The clone is pointed at the target by fingerprint and keeps the source arg's
                // other settings; it is added in StickerAdd mode and replayed down to
                // PostPartAssembly, or only recorded while BeginUpdate is active.
                copiedArgs.Fingerprint = targetEntity.Fingerprint;
                success = ModifyAndRegenerate(copiedArgs, documentList, EStickerType.StickerAdd, ECadCommandType.PostPartAssembly, scriptDocument);
                // Stops at the first failed copy and returns its result; earlier copies stay in
                // the document.
                if (!success.Success)
                {
                    return success;
                }
            }
            return success;
        }

        /// <summary>
        /// Checks the edit against the document, then builds the snippet Regenerate runs first. A
        /// missing command is an error unless deleting; in that case a new command of that type is
        /// created only so its kind can pick the branch. Edit commands get a coverage snippet on
        /// add and a revert snippet otherwise. Fingerprint-based commands get a regular snippet
        /// whose args revert on delete, and any other command type throws.
        /// </summary>
        private static ICadCommand PrepareCadDocumentEdit(ICadCommandArgs cmdArgument, EStickerType stickerMode, IEnumerable<ICadEntity> selectedEntities, ICadScriptDocument scriptDocument)
        {
            // If we are dealing with a command that potentially covers multiple dag entities,
            //  insert the appropriate command for covering ONLY the selected set of entities 
            ICadCommand cmd;

            // Add that commandArg to the command 
            var docCommand = scriptDocument.FindFirstCommandWithName(cmdArgument.CommandName) as ICadCommand;
            if (docCommand == null)
            {
                if (stickerMode != EStickerType.StickerDelete)
                {
                    throw new Exception("Command does not exist in Automation Document: " + cmdArgument.CadCommandType);
                }
                docCommand = scriptDocument.NewCommand(cmdArgument.CadCommandType);
            }
            else
            {
                // CreatePart args are exempt from the matching check, and a delete tolerates a
                // missing match.
                if (MatchingAutomationEntryIsNeededForArg(cmdArgument))
                {
                    var documentCommandArgs = docCommand.FindMatchingAutomationEntry(cmdArgument);
                    if (documentCommandArgs == null && stickerMode != EStickerType.StickerDelete)
                    {
                        // There has been a programming error.  We should have already called this command to be registered in the command list. 
                        throw new Exception("Command argument does not exist in Automation Document: " + cmdArgument);
                    }
                }
            }

            if (docCommand is ICadEditCmd)
            {
                cmd = stickerMode == EStickerType.StickerAdd
                    ? scriptDocument.BuildCoverageCommandSnippet(true, cmdArgument.CadCommandType, selectedEntities)
                    : BuildRevertCommandSnippet(cmdArgument.CadCommandType, selectedEntities, scriptDocument);
            }
            else if (docCommand is ICadFingerprintBasedCmd)
            {
                cmd = scriptDocument.BuildRegularCommandSnippet(cmdArgument);
                if (stickerMode == EStickerType.StickerDelete)
                {
                    // set the ExecuteMode for each spawned arg so that it reverts its action
                    foreach (ICommandArgs spawnedArg in cmd.CommandArgsList)
                    {
                        ((ICadCommandArgs)spawnedArg).ExecuteMode = EExecuteType.ReplayWithRevert;
                    }
                }
            }
            else
            {
                throw new Exception("Unexpected command type");
            }
            return cmd;
        }

        /// <summary>
        /// Returns false only for a restructure arg whose action is CreatePart; every other arg
        /// needs a matching entry.
        /// </summary>
        private static bool MatchingAutomationEntryIsNeededForArg(ICadCommandArgs arg)
        {
            var restructArg = arg as IRestructureProductCmdArgs;
            if (restructArg != null &&
                restructArg.RestuctureAction == ERestructureAction.CreatePart)
            {
                // In this specific case, no matching automation entry is required
                return false;
            }

            return true;
        }

        /// <summary>
        /// The snippet first holds a ReplayToRevert clone of every existing arg of the document's
        /// edit command, with coverage computed on the current CAD document. Each selected entity
        /// then gets one more arg: a fresh ReplayWithRevert arg when there is no command or no
        /// governing sticker, otherwise a clone of the governing sticker aimed at that entity. For
        /// example, with cmdType PostPartAssembly and an entity governed by sticker S, a clone of S
        /// in ToggleCache mode is added.
        /// </summary>
        private static ICadCommand BuildRevertCommandSnippet(ECadCommandType cmdType, IEnumerable<ICadEntity> selectedEntities, ICadScriptDocument scriptDocument)
        {
            // This is a stick-EditCommand-input-and-delete-it snippet that will be used for revert
            var inputAndRemove = scriptDocument.NewCommand(cmdType);

            var command = (ICadEditCmd)scriptDocument.FindFirstCommandWithName(CadCommandNames.GetCommandNameFromEnum(cmdType));
            ICommandCoverage coverage = null;

            // When the edit command is absent, coverage stays null; the "command == null" test
            // below short-circuits before LookupEntity is reached.
            if (command != null)
            {
                // This is a command that we can lookup coverage on; build coverage into coverageList
                coverage = command.GetCoverage(GetCadDocument());

                // Insert all commandArgs on command 
                foreach (ICommandArgs action in command.CommandArgsList)
                {
                    var actionForRevert = (ICadCommandArgs)((ICadCommandArgs)action).Clone();
                    actionForRevert.ExecuteMode = EExecuteType.ReplayToRevert;
                    inputAndRemove.AddCommandArgsToList(actionForRevert);
                }
            }

            // just delete the action from every selected entity (NOT necessarily those entities on the doc list, which
            //   is generally the entire doc) if they weren't covered by the standard command coverage
            foreach (ICadDagBase selectedEntity in selectedEntities)
            {
                if (command == null || coverage.LookupEntity(selectedEntity).GoverningSticker == null)
                {
                    var deleteArgs = (IFingerprintBasedArgs)inputAndRemove.CreateCommandArgs();
                    deleteArgs.Fingerprint = selectedEntity.Fingerprint;
                    ((ICadCommandArgs)deleteArgs).ExecuteMode = EExecuteType.ReplayWithRevert;
                    inputAndRemove.AddCommandArgsToList(deleteArgs);
                }
                else
                {
                    var sticker = (IFingerprintBasedArgs)coverage.LookupEntity(selectedEntity).GoverningSticker.Clone();
                    sticker.Fingerprint = selectedEntity.Fingerprint;
                    ((ICadCommandArgs)sticker).ExecuteMode = cmdType == ECadCommandType.PostPartAssembly ? EExecuteType.ToggleCache : EExecuteType.ReplayToRevert;
                    inputAndRemove.AddCommandArgsToList(sticker);
                }
            }

            return inputAndRemove;
        }

        /// Copying the part itself
        public IScriptOutputArgs CopyPart(ICadPart partToCopy, ICadScriptDocument scriptDocument, out ICadPart newlyCreatedPart)
        {
            // Make sure we're copying the original component in the tree
            var originalSource = FindOriginalSourceComponent(partToCopy, scriptDocument) as ICadPart;

            // Make the RestructureProductCmd for it
            var copyPartArgs = RestructureProductCommand.CreateCopyPartArgs(originalSource);
            // Private overload: null entity list and a PostPartAssembly downstream limit.
            IScriptOutputArgs success = ModifyAndRegenerate(copyPartArgs, EStickerType.StickerAdd, scriptDocument);

            // The out parameter stays null unless the copy action succeeded.
            newlyCreatedPart = null;
            if (success.Success)
            {
                // The destination fingerprint is read from the copy args after regeneration has
                // run.
                newlyCreatedPart = CadProduct.FindPartByFingerprint(copyPartArgs.CopyPart_DestinationPartFP);
                success = CopyStickersToEntity(partToCopy, newlyCreatedPart, scriptDocument);
                if (success.Success)
                {
                    success = CopyAllGdtStickers(partToCopy, newlyCreatedPart, scriptDocument);
                }
            }
            return success;
        }

        /// Copying the assembly itself
        public IScriptOutputArgs CopyAssembly(ICadAssembly assemblyToCopy, ICadScriptDocument scriptDocument, out ICadAssembly newlyCreatedAssembly)
        {
            // Same order as CopyPart, with instance stickers copied between the general and the
            // GD&T stickers; each step runs only if the previous one succeeded.
            var originalSource = FindOriginalSourceComponent(assemblyToCopy, scriptDocument) as ICadAssembly;

            var copyAssemblyArgs = RestructureProductCommand.CreateCopyAssemblyArgs(originalSource);
            IScriptOutputArgs success = ModifyAndRegenerate(copyAssemblyArgs, EStickerType.StickerAdd, scriptDocument);

            newlyCreatedAssembly = null;
            if (success.Success)
            {
                newlyCreatedAssembly = CadProduct.FindAssemblyByFingerprint(copyAssemblyArgs.CopyAssembly_DestinationAssemblyFP);
                success = CopyStickersToEntity(assemblyToCopy, newlyCreatedAssembly, scriptDocument);
                if (success.Success)
                {
                    success = CopyAllInstanceStickers(assemblyToCopy, newlyCreatedAssembly, scriptDocument);
                }
                if (success.Success)
                {
                    success = CopyAllGdtStickers(assemblyToCopy, newlyCreatedAssembly, scriptDocument);
                }
            }
            return success;
        }

        /// <summary>
        /// If a user wants to copy a part or an assembly, they only need to make a copy of the first component that applied
        /// all the restructure actions up to this point.  Figure out what this original source component is.
        /// </summary>
        private static ICadDagComponent FindOriginalSourceComponent(ICadDagComponent component, ICadScriptDocument scriptDocument)
        {
            // Look for a copy part action
            foreach (IRestructureProductCmdArgs restructureAction in scriptDocument.GetCommandArgsForCommandTypeAndEntity(ECadCommandType.Restructure, component, CadProduct))
            {
                if (restructureAction.RestuctureAction == ERestructureAction.CopyPart)
                {
                    var oldSource = CadProduct.FindPartByFingerprint(restructureAction.CopyPart_SourcePartFP);
                    return FindOriginalSourceComponent(oldSource, scriptDocument);
                }
                if (restructureAction.RestuctureAction == ERestructureAction.CopyAssembly)
                {
                    var oldSource = CadProduct.FindAssemblyByFingerprint(restructureAction.CopyAssembly_SourceAssemblyFP);
                    return FindOriginalSourceComponent(oldSource, scriptDocument);
                }
            }
            return component; // No restructure actions came out 
        }

        /// <summary>
        /// For each source instance in order, its CreateInstance or CopyInstanceToAssembly actions
        /// are re-created against the destination assembly; other action kinds are ignored. The
        /// instance's own stickers are then copied to the matching new instance. Example: with
        /// three source instances but only two in the destination, the third pass has index 2,
        /// which is not below 2, so the method fails.
        /// </summary>
        private IScriptOutputArgs CopyAllInstanceStickers(ICadAssembly sourceAssembly, ICadAssembly destinationAssembly, ICadScriptDocument scriptDocument)
        {
            var success = CoreScriptOutputArgs.SucceededArgs;
            int instanceIndex = 0;
            foreach (var sourceInstance in sourceAssembly.Instances)
            {
                // Create the restructure action for adding this instance
                var createActions = scriptDocument.GetCommandArgsForCommandTypeAndEntity(ECadCommandType.Restructure, sourceInstance, CadProduct);
                foreach (IRestructureProductCmdArgs createInstanceArg in createActions)
                {
                    IRestructureProductCmdArgs newCreateInstance = null;
                    if (createInstanceArg.RestuctureAction == ERestructureAction.CreateInstance)
                    {
                        var sourceComponent = CadProduct.FindEntityByFingerprint(createInstanceArg.CreateInstance_SourceComponentFP) as ICadDagComponent;
                        // The new action uses the same source component but targets the
                        // destination assembly.
                        newCreateInstance = RestructureProductCommand.CreateCreateInstanceArgs(sourceComponent, destinationAssembly);
                    }
                    else if (createInstanceArg.RestuctureAction == ERestructureAction.CopyInstanceToAssembly)
                    {
                        var sourceInstanceLocal = CadProduct.FindEntityByFingerprint(createInstanceArg.CopyInstanceToAssembly_SourceInstanceFP) as ICadInstance;
                        // Keeps the original instance transform so the copy can later be matched
                        // by FindCopiedInstanceInAssembly.
                        newCreateInstance = RestructureProductCommand.CreateCopyInstanceToAssemblyArgs(sourceInstanceLocal, destinationAssembly, createInstanceArg.CopyInstanceToAssembly_InstanceTransform);
                    }

                    if (newCreateInstance != null)
                    {
                        success = ModifyAndRegenerate(newCreateInstance, EStickerType.StickerAdd, scriptDocument);
                        if (!success.Success)
                        {
                            // Leaves only the inner loop; the failure is then seen below, which
                            // skips the sticker copy and ends the outer loop.
                            break;
                        }
                    }
                }

                // Copy over all stickers associated with this particular instance
                if (success.Success)
                {
                    if (instanceIndex < destinationAssembly.InstanceCount)
                    {
                        var newInstance = FindCopiedInstanceInAssembly(sourceInstance, destinationAssembly);
                        // A null lookup result makes CopyStickersToEntity return a failure for the
                        // missing target.
                        success = CopyStickersToEntity(sourceInstance, newInstance, scriptDocument);
                    }
                    else
                    {
                        Console.WriteLine("Unable to copy an action:  missing an instance in the new assembly.");
                        success = CoreScriptOutputArgs.FailedArgs.WithMessage("Unable to copy an action:  missing an instance in the new assembly.");
                    }
                }

                if (!success.Success)
                {
                    break;
                }
                instanceIndex++;
            }
            return success;
        }

        /// <summary>
        /// Only non-3D annotations are copied, each matched by fingerprint in the destination. The
        /// count check fails as soon as the destination has no more annotations than have already
        /// been processed, and the first failure stops the loop.
        /// </summary>
        private IScriptOutputArgs CopyAllGdtStickers(ICadDagComponent sourceComponent, ICadDagComponent destinationcComponent, ICadScriptDocument scriptDocument)
        {
            var success = CoreScriptOutputArgs.SucceededArgs;
            int gdtIndex = 0;
            foreach (var sourceGdt in sourceComponent.GdtAnnotations.Where(gdt => !gdt.IsAnnotation3D))
            {
                if (gdtIndex < destinationcComponent.GdtCount)
                {
                    var newGdt = FindCopiedGdtInComponent(sourceGdt, destinationcComponent);
                    success = CopyStickersToEntity(sourceGdt, newGdt, scriptDocument);
                }
                else
                {
                    Console.WriteLine("Unable to copy an action:  missing a GD&T annotation in the new part.");
                    success = CoreScriptOutputArgs.FailedArgs.WithMessage("Unable to copy an action:  missing a GD&T annotation in the new part.");
                }

                if (!success.Success)
                {
                    break;
                }
                gdtIndex++;
            }
            return success;
        }

        private static ICadGdtAnnotation FindCopiedGdtInComponent(ICadGdtAnnotation gdtToSearchFor, ICadDagComponent componentToSearch)
        {
            // The cast throws InvalidCastException if the annotation's fingerprint is not a
            // GdtFingerprint.
            return componentToSearch.FindGdtByFingerprint((GdtFingerprint)gdtToSearchFor.Fingerprint);
        }

        /// <summary>
        /// Matches on original name, original referenced entity and original transform. The first
        /// match wins, so instances that agree on all three cannot be told apart, and null is
        /// returned when none matches.
        /// </summary>
        private static ICadDagBase FindCopiedInstanceInAssembly(ICadInstance instanceToSearchFor, ICadAssembly assemblyToSearch)
        {
            foreach (var instance in assemblyToSearch.Instances)
            {
                // This function only really exists because fingerprints on instances don't work right.
                // Instead, we need to match the name of the instance and the instance on which it is based
                if (instance.OriginalPublishedName == instanceToSearchFor.OriginalPublishedName
                 && instance.OriginalReferencedEntity == instanceToSearchFor.OriginalReferencedEntity
                 && instance.OriginalTransform.Equals(instanceToSearchFor.OriginalTransform))
                {
                    return instance;
                }
            }
            return null;
        }

        /// <summary>
        /// Used by the copy methods: adds or removes through the checking path, with a null entity
        /// list and a downstream limit of PostPartAssembly.
        /// </summary>
        private IScriptOutputArgs ModifyAndRegenerate(IFingerprintBasedArgs restructureAction, EStickerType addOrRemove, ICadScriptDocument scriptDocument)
        {
            return ModifyAndRegenerate(restructureAction, null, addOrRemove, ECadCommandType.PostPartAssembly, scriptDocument);
        }

        #endregion 
    }
}
