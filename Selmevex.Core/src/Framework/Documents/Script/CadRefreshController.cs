/*
 * Keeps a CAD script document (the recipe) and the live CAD product in step by editing command
 * arguments and replaying the affected commands. Edits either regenerate at once, by running an
 * edit snippet ahead of a replay of later commands, or, between BeginUpdate and EndUpdate, only
 * widen a shared pair of upstream and downstream markers that EndUpdate replays in one pass.
 * Clearing walks restructure dependencies and dependent entities and reverts their arguments. A
 * fast-clear batch queues revert copies in a separate script that runs before the deferred replay.
 * Copy operations create a part or assembly through a restructure argument, then clone its
 * instance, sticker and GD&T arguments onto the new entity.
 */
#pragma warning disable 1591

namespace Selmevex.Core.Framework.Documents.Script {
	using System;
	using System.Linq;
	using System.Collections.Generic;

	using Selmevex.Core.Framework;
	using Selmevex.Core.Framework.CommandSets;
	using Selmevex.Core.Framework.Documents;
	using Selmevex.Core.Framework.Documents.Script.Commands;
	using Selmevex.Core.Framework.Factory;
	using Selmevex.Core.Framework.Fingerprints;
	using Selmevex.Core.Framework.Logging.Documents;
	using Selmevex.Core.Framework.Utility;
	#region CadRefreshController
	public class CadRefreshController : ICadRefreshController {
		#region Private methods...
		/// <summary>
		/// Resolves the document from the factory singleton on every call, so nothing here caches a
		/// document across edits.
		/// </summary>
		private static ICadDocument GetCadDocument() {
			return CoreToolkitFactory.Instance.GetCadDocument();
		}

		/// <summary>
		/// Yields null when there is no current CAD document; each read re-resolves the document,
		/// so one method may query it several times.
		/// </summary>
		private static ICadProduct CadProduct {
			get {
				ICadDocument cadDocument = GetCadDocument();

				if (cadDocument != null) {
					return cadDocument.GetProduct();
				}

				return null;

			}

		}
		#endregion


		#region Regeneration Controller
		/// <summary>
		/// Enters deferred mode. Tracking only lowers the upstream marker and only raises the
		/// downstream one, so from these starting values the range can only widen. A second call
		/// before EndUpdate resets the markers, because the flag is a plain bool with no nesting
		/// count.
		/// </summary>
		public void BeginUpdate() {
			suppressRegeneration = true;

			suppressedUpstreamMarker = ECadCommandType.CadGeometricRelationship;
			suppressedDownstreamMarker = ECadCommandType.Init;
		}

		/// <summary>
		/// The flag is cleared before the replay, so edits made after this call regenerate at once.
		/// The replay covers the accumulated marker range with a null entity list and runs even
		/// when no edit was tracked.
		/// </summary>
		public IScriptOutputArgs EndUpdate(
			ICadScriptDocument scriptDocument,
			ProgressTracker progressTracker
		) {
			suppressRegeneration = false;

			ICadScriptDocument snippet = scriptDocument.PrepareReplayScript(
				suppressedUpstreamMarker,
				suppressedDownstreamMarker,
				null
			);


			return snippet.ExecuteScript(progressTracker, scriptDocument);
		}

		/// <summary>
		/// These three fields carry state from BeginUpdate, through each deferred edit, to
		/// EndUpdate.
		/// </summary>
		private ECadCommandType suppressedUpstreamMarker;
		private ECadCommandType suppressedDownstreamMarker;
		private bool suppressRegeneration;
		#endregion Regeneration Controller




		#region Recipe Editing
		/// <summary>
		/// Revert removes the argument from the recipe and every other sticker mode adds it through
		/// the checking add. Either way the recipe changes before any regeneration, and the same
		/// argument then drives the edit snippet.
		/// </summary>
		public IScriptOutputArgs ModifyAndRegenerate(
			IFingerprintBasedArgs cmdArgAction,
			List<ICadEntity> selectedEntities,
			EStickerType stickerMode,
			ECadCommandType downstreamMarker,
			ICadScriptDocument scriptDocument
		) {
			if (stickerMode == EStickerType.Revert) {
				scriptDocument.RemoveCommandArg(cmdArgAction);
			} else {
				scriptDocument.AddCommandArg(cmdArgAction);
			}

			return ModifyAndRegenerateCommon(
				stickerMode,
				scriptDocument,
				cmdArgAction,
				downstreamMarker,
				selectedEntities
			);

		}

		/// <summary>
		/// Same flow as ModifyAndRegenerate; only the add path differs, using the add that skips
		/// the matching-argument check.
		/// </summary>
		public IScriptOutputArgs ModifyAndRegenerateWithoutCheckingForMatchingCommandArg(
			IFingerprintBasedArgs cmdArgAction,
			List<ICadEntity> selectedEntities,
			EStickerType stickerMode,
			ECadCommandType downstreamMarker,
			ICadScriptDocument scriptDocument
		) {
			if (stickerMode == EStickerType.Revert) {
				scriptDocument.RemoveCommandArg(cmdArgAction);
			} else {
				scriptDocument.AddCommandArgWithoutCheckingForMatchingCommandArg(cmdArgAction);
			}

			return ModifyAndRegenerateCommon(
				stickerMode,
				scriptDocument,
				cmdArgAction,
				downstreamMarker,
				selectedEntities
			);

		}

		private IScriptOutputArgs ModifyAndRegenerateCommon(
			EStickerType stickerMode,
			ICadScriptDocument scriptDocument,
			IFingerprintBasedArgs cmdArgAction,
			ECadCommandType downstreamMarker,
			IEnumerable<ICadEntity> selectedEntities
		) {
			// In deferred mode the caller gets SucceededArgs even though nothing has executed yet;
			// failures only surface from EndUpdate.
			IScriptOutputArgs returnArgs = CoreScriptOutputArgs.SucceededArgs;

			if (suppressRegeneration) {
				TrackUpstreamAndDownstreamMarkers(cmdArgAction, downstreamMarker);
			} else {
				returnArgs = Regenerate(stickerMode, cmdArgAction, selectedEntities, downstreamMarker, scriptDocument);
			}

			return returnArgs;
		}

		/// <summary>
		/// Widens the deferred range. For example, edits of types A and then B with A before B,
		/// carrying downstream markers D2 and then D1 with D1 before D2, leave the range from A to
		/// D2.
		/// </summary>
		private void TrackUpstreamAndDownstreamMarkers(ICadCommandArgs cmdArgAction, ECadCommandType downstreamMarker) {
			if (cmdArgAction.CadCommandType < suppressedUpstreamMarker) {
				suppressedUpstreamMarker = cmdArgAction.CadCommandType;
			}

			if (downstreamMarker > suppressedDownstreamMarker) {
				suppressedDownstreamMarker = downstreamMarker;
			}
		}

		/// <summary>
		/// Static, so it ignores the suppression flag: callers such as RevertActionOnEntity execute
		/// at once even inside BeginUpdate. The replay starts at the command after the edit's type
		/// and is limited to the selected entities.
		/// </summary>
		private static IScriptOutputArgs Regenerate(EStickerType stickerMode,
			IFingerprintBasedArgs cmdArgAction, IEnumerable<ICadEntity> selectedEntities,
			ECadCommandType downstreamMarker, ICadScriptDocument scriptDocument) {
			ICadCommand snippetEdit = PrepareCadDocumentEdit(cmdArgAction, stickerMode, selectedEntities, scriptDocument);

			ICadScriptDocument snippet = scriptDocument.PrepareReplayScript(
				scriptDocument.GetNextCommandInOrder(snippetEdit.CadCommandType),
				downstreamMarker,
				selectedEntities
			);

			// The edit is put first so the replayed later commands see the changed state.
			snippet.InsertAtBeginning(snippetEdit);

			return snippet.ExecuteScript(new ProgressTracker(), scriptDocument);
		}

		/// <summary>
		/// Removes the argument and reverts it on the one entity, always with GeometricRelationship
		/// as the downstream marker; the replay result is discarded.
		/// </summary>
		private static void RevertActionOnEntity(
			IFingerprintBasedArgs revertAction,
			ICadDagBase entity,
			ICadScriptDocument scriptDocument
		) {
			ICommandArgs matchingCommandArgToRemove = scriptDocument.RemoveCommandArg(revertAction);

			List<ICadEntity> list = new List<ICadEntity> { entity };
			Regenerate(
				EStickerType.Revert,
				matchingCommandArgToRemove as IFingerprintBasedArgs ?? revertAction,
				list,
				ECadCommandType.GeometricRelationship,
				scriptDocument
			);
		}

		private static void RevertAllActionsOnEntity(ICadDagBase entity, ICadProduct cadProduct, ICadScriptDocument scriptDocument) {
			// The list is fetched once before any removal; the loop then reverts from the last
			// argument to the first.
			IList<IFingerprintBasedArgs> matchingCommandArgsList = scriptDocument.GetCommandArgsForEntity(entity, cadProduct);

			for (int i = matchingCommandArgsList.Count - 1; i >= 0; i--) {
				RevertActionOnEntity(matchingCommandArgsList[i], entity, scriptDocument);
			}
		}

		/// <summary>
		/// The restructure command name is routed to the full restructure clear. For any other
		/// name, a template argument carrying the entity's fingerprint is built from the recipe's
		/// command; if the recipe has no such command, nothing happens.
		/// </summary>
		public void ClearActionOnEntity(
			string commandName,
			ICadDagBase entity,
			ICadScriptDocument scriptDocument
		) {
			if (commandName == CadCommandNames.RestructureProductCmd) {
				ClearAllRestructureActionsOnEntity(
					entity,
					scriptDocument
				);
				return;
			}

			ICadCommand command = scriptDocument.FindFirstCommandWithName(commandName) as ICadCommand;

			if (command != null) {

				IFingerprintBasedArgs revertAction = (IFingerprintBasedArgs)command.CreateCommandArgs();
				revertAction.Fingerprint = entity.Fingerprint;

				RevertActionOnEntity(
					revertAction,
					entity,
					scriptDocument
				);
			}
		}

		/// <summary>
		/// Unlike the other overload, this collects every argument of the command type for the
		/// entity and clears them as one fast-clear batch, so only a single replay runs at the end.
		/// </summary>
		public void ClearActionOnEntity(
			string commandName,
			ICadEntity entity,
			ICadScriptDocument recipe,
			ProgressTracker progressTracker
		) {
			IList<IFingerprintBasedArgs> argsList = recipe.GetCommandArgsForCommandTypeAndEntity(
				CadCommandNames.GetCommandEnumFromStringName(commandName),
				entity,
				CadProduct
			);

			BeginFastClearAction(recipe);

			foreach(IFingerprintBasedArgs arg in argsList) {
				FastClearAction(recipe, arg);
			}

			EndFastClearAction(recipe, progressTracker);
		}

		/// <summary>
		/// Opens a batch: FastClearAction needs the dictionary and script created here, and
		/// EndFastClearAction must close it. The revert script shares the recipe's event broker.
		/// </summary>
		public void BeginFastClearAction(ICadScriptDocument recipe) {
			revertedActionsIds = new Dictionary<int, ICommandArgs>();

			revertScript = new CadScriptDocument {
				EventBroker = recipe.EventBroker
			};

			BeginUpdate();
		}

		public void FastClearAction(ICadScriptDocument recipe, ICadCommandArgs arg ) {
			// Markers are widened before the duplicate check, so a duplicate still affects the
			// replay range.
			TrackUpstreamAndDownstreamMarkers(arg, ECadCommandType.GeometricRelationship);

			ICadCommandArgs revertArg = (ICadCommandArgs)arg.Clone();
			revertArg.ExecuteMode = EExecuteType.RevertSuppressed;

			// De-duplicates by ActionId. With arguments whose ids are 7, 7 and 9, two reverts are
			// queued and the recipe loses the first 7 and the 9; the second argument with id 7
			// stays in the recipe.
			if (!revertedActionsIds.ContainsKey(revertArg.ActionId)) {
				revertScript.AddCommandArgWithoutCheckingForMatchingCommandArg(revertArg);
				recipe.RemoveCommandArg(arg);
				revertedActionsIds.Add(revertArg.ActionId, revertArg);
			}
		}

		public void EndFastClearAction(ICadScriptDocument recipe, ProgressTracker progressTracker) {
			// Progress is split into two items when reverts are queued (revert run, then replay)
			// and one otherwise. For example, three queued reverts give Init(2), the revert
			// subtracker, FinishedItem, then the replay subtracker and a final FinishedItem.
			if (revertScript.CommandCount > 0) {
				progressTracker.Init(2);
				revertScript.ExecuteScript(progressTracker.CreateSubtracker(), recipe);
				progressTracker.FinishedItem();
			} else {
				progressTracker.Init(1);
			}

			// The batch state is dropped before EndUpdate, so a new batch can start only after
			// this point.
			revertScript = null;
			revertedActionsIds = null;

			EndUpdate(recipe, progressTracker.CreateSubtracker());
			progressTracker.FinishedItem();
		}

		/// <summary>
		/// These fields are valid only between BeginFastClearAction and EndFastClearAction.
		/// </summary>
		private Dictionary<int, ICommandArgs> revertedActionsIds;
		private ICadScriptDocument revertScript;

		/// <summary>
		/// Clears every restructure action on the entity. For an instance it also clears the
		/// CreateComponent actions on its referenced assembly. It ends with an orphan sweep, which
		/// can recurse back here for each orphan it finds.
		/// </summary>
		private void ClearAllRestructureActionsOnEntity(
			ICadDagBase entity,
			ICadScriptDocument scriptDocument
		) {
			ClearMatchingRestructureActionsOnEntity(
				entity,
				ERestructureAction.Any,
				CadProduct,
				scriptDocument
			);

			if (entity is ICadInstance) {
				ICadAssembly sourceAssembly = null;
				ICadInstance instance = entity as ICadInstance;

				if (instance != null) {
					sourceAssembly = instance.ReferencedAssembly;
				}

				if (sourceAssembly != null) {
					ClearMatchingRestructureActionsOnEntity(
						sourceAssembly,
						ERestructureAction.CreateComponent,
						CadProduct,
						scriptDocument
					);
				}
			}

			RemoveOrphanedUserCreatedComponents(
				scriptDocument
			);
		}

		/// <summary>
		/// CreateComponent is looked up under RestructureProductAssemblyOnly, and every other
		/// filter under RestructureProduct. Any matches all actions in that list.
		/// </summary>
		public void ClearMatchingRestructureActionsOnEntity(
			ICadDagBase entity,
			ERestructureAction actionFilter,
			ICadProduct cadProduct,
			ICadScriptDocument scriptDocument
		) {
			IList<IFingerprintBasedArgs> argsList;
			if (actionFilter == ERestructureAction.CreateComponent) {
				argsList = scriptDocument.GetCommandArgsForCommandTypeAndEntity(
					ECadCommandType.RestructureProductAssemblyOnly,
					entity,
					cadProduct
				);
			} else {
				argsList = scriptDocument.GetCommandArgsForCommandTypeAndEntity(
					ECadCommandType.RestructureProduct,
					entity,
					cadProduct
				);
			}

			// Each listed argument must implement IRestructureProductCmdArgs, or the foreach cast
			// throws InvalidCastException.
			foreach (IRestructureProductCmdArgs action in argsList) {
				if (actionFilter == ERestructureAction.Any || action.RestuctureAction == actionFilter) {
					ClearRestructureActionOnEntity(
						action,
						entity,
						scriptDocument
					);
				}
			}
		}

		/// <summary>
		/// Depth-first: downstream restructure actions are cleared before this one. A create action
		/// then reverts everything on each dependent entity and on the target; any other action
		/// reverts only itself.
		/// </summary>
		private void ClearRestructureActionOnEntity(
			IRestructureProductCmdArgs action,
			ICadDagBase targetEntity,
			ICadScriptDocument scriptDocument
		) {

			// Must be done before any edits
			IEnumerable<ICadEntity> list = scriptDocument.FindAllDependentEntities(targetEntity, CadProduct);


			IRestructureProductCmd productRestructureCommand = (IRestructureProductCmd)scriptDocument.FindFirstCommandWithName(
				CadCommandNames.RestructureProductCmd
			);

			if (productRestructureCommand != null) {
				foreach (IRestructureProductCmdArgs dependentAction in productRestructureCommand.GetDownstreamDependencies(action)) {
					ICadDagBase dependentEntity = CadProduct.DagEntityByFingerprint(dependentAction.Fingerprint);
					// Dependent actions whose fingerprint no longer resolves in the product are
					// skipped.
					if (dependentEntity != null) {
						ClearRestructureActionOnEntity(
							dependentAction,
							dependentEntity,
							scriptDocument
						);
					}
				}
			}

			if (action.IsCreateEntityAction) {
				foreach (ICadEntity dependentEntity in list) {
					RevertAllActionsOnEntity(
						(ICadDagBase)dependentEntity,
						CadProduct,
						scriptDocument
					);
				}

				RevertAllActionsOnEntity(
					targetEntity,
					CadProduct,
					scriptDocument
				);
			} else {
				RevertActionOnEntity(
					action,
					targetEntity,
					scriptDocument
				);
			}
		}

		/// <summary>
		/// Returns true if at least one component was cleared. Rebuilding the occurrence tree first
		/// keeps UseCount current. A component is cleared when nothing uses it and no copy action
		/// takes it as its source.
		/// </summary>
		public bool RemoveOrphanedUserCreatedComponents(
			ICadScriptDocument scriptDocument
		) {
			IDictionary<ICadEntity, ICadCommandArgs> componentEntitiesWithRestructureActions = scriptDocument.GetAllEntitiesWithActions(
				ECadCommandType.RestructureProduct,
				CadProduct
			);

			// With no restructured entities, the product is not rebuilt at all.
			if (componentEntitiesWithRestructureActions.Count == 0) {
				return false;
			}

			bool removedSomething = false;

			if (CadProduct != null) {
				CadProduct.RebuildOccurrenceTree();
			}

			// The dictionary was fetched before any clearing, and clearing a component can run
			// this sweep again.
			foreach (KeyValuePair<ICadEntity, ICadCommandArgs> kvp in componentEntitiesWithRestructureActions) {
				ICadDagComponent component = kvp.Key as ICadDagComponent;
				if (component != null &&
					component.UseCount == 0 &&
					ThereAreNoDependentCopies(component, scriptDocument)
				) {
					ClearActionOnEntity(
						CadCommandNames.RestructureProductCmd,
						component,
						scriptDocument
					);
					removedSomething = true;
				}
			}

			return removedSomething;
		}

		/// <summary>
		/// Returns false at the first CopyPart or CopyAssembly whose source fingerprint equals the
		/// component's; other actions are ignored. Returns true when the recipe has no restructure
		/// command.
		/// </summary>
		private static bool ThereAreNoDependentCopies(ICadDagComponent component, ICadScriptDocument cadScriptDocument) {
			IRestructureProductCmd restructureProductCmd = (IRestructureProductCmd) cadScriptDocument.FindFirstCommandWithName(CadCommandNames.RestructureProductCmd);
			if (restructureProductCmd != null) {
				foreach (IRestructureProductCmdArgs cmdArg in restructureProductCmd.CommandArgsList) {
					switch (cmdArg.RestuctureAction) {
						case ERestructureAction.CopyPart:
							if (cmdArg.CopyPart_SourcePartFP.Equals(component.Fingerprint)) {
								return false;
							}
							break;

						case ERestructureAction.CopyAssembly:
							if (cmdArg.CopyAssembly_SourceAssemblyFP.Equals(component.Fingerprint)) {
								return false;
							}
							break;
					}
				}
			}
			return true;
		}
		#endregion Recipe Editing




		#region Copying Entities

		/// <summary>
		/// Copy the stickers which match <paramref name="sourceEntity" />
		/// to <paramref name="targetEntity" />
		/// </summary>
		/// <param name="sourceEntity"></param>
		/// <param name="targetEntity"></param>
		/// <param name="scriptDocument"></param>
		/// <returns></returns>
		public IScriptOutputArgs CopyStickersToEntity(
			ICadEntity sourceEntity,
			ICadEntity targetEntity,
			ICadScriptDocument scriptDocument
		) {
			// Null inputs are logged, and a null target fails the copy before any action is copied to it.
			if (sourceEntity == null) {
				LoggingDocument.LogError("CopyStickersToEntity:  " + "sourceEntity == null");
			}
			if (targetEntity == null) {
				LoggingDocument.LogError("CopyStickersToEntity:  " + "targetEntity == null");
			}

			// An empty list returns the initial success without any regeneration.
			IList<IFingerprintBasedArgs> argList = scriptDocument.GetCommandArgsForEntity(
				sourceEntity,
				CadProduct
			);

			if (argList == null) {
				LoggingDocument.LogError("CopyStickersToEntity:  " + "argList == null");
			}

			List<ICadEntity> copyToList = new List<ICadEntity>();
			copyToList.Add(targetEntity);


			IScriptOutputArgs returnArgs = new CoreScriptOutputArgs() {
				Success = true
			};

			foreach (IFingerprintBasedArgs args in argList) {
				if (args == null) {
					LoggingDocument.LogError("CopyStickersToEntity:  " + "args == null");
				}
				IRestructureProductCmdArgs restructureArgument = args as IRestructureProductCmdArgs;

				// Non-restructure arguments are always copied; a restructure argument is copied
				// only if it allows copying to a new entity and does not create an instance.
				if (restructureArgument == null ||
					(restructureArgument.AllowCopyToNewEntity &&
					!restructureArgument.IsCreateInstanceAction)
				) {
					IFingerprintBasedArgs copiedArgs = (IFingerprintBasedArgs)args.Clone();
					if (copiedArgs == null) {
						LoggingDocument.LogError("CopyStickersToEntity:  " + "copiedArgs == null");
					}

					if (targetEntity == null) {
						return CoreScriptOutputArgs.FailedArgs.WithMessage(
							"CopyStickersToEntity:  targetEntity == null"
						);
					}

					copiedArgs.Fingerprint = targetEntity.Fingerprint;

					// Uses the public checking add with only the target selected; the loop stops
					// at the first failed placement.
					returnArgs = ModifyAndRegenerate(
						copiedArgs,
						copyToList,
						EStickerType.Place,
						ECadCommandType.GeometricRelationship,
						scriptDocument
					);

					if (!returnArgs.Success) {
						return returnArgs;
					}
				}
			}

			return returnArgs;
		}

		/// <summary>
		/// Builds the command that is run first in Regenerate.
		/// </summary>
		private static ICadCommand PrepareCadDocumentEdit(
			ICadCommandArgs cmdArgument,
			EStickerType stickerMode,
			IEnumerable<ICadEntity> selectedEntities,
			ICadScriptDocument scriptDocument
		) {
			ICadCommand snippet;
			ICadCommand command = scriptDocument.FindFirstCommandWithName(cmdArgument.CommandName) as ICadCommand;
			// A missing command is an error except when reverting, where a fresh empty command of
			// that type stands in.
			if (command == null) {
				if (stickerMode != EStickerType.Revert) {
					throw new Exception(
						"Command does not exist in Automation Document: " +
						cmdArgument.CadCommandType
					);
				}

				command = scriptDocument.NewCommand(cmdArgument.CadCommandType);

			} else if (MatchingAutomationEntryIsNeededForArg(cmdArgument) &&
				(command.FindMatchingAutomationEntry(cmdArgument) == null) &&
				stickerMode != EStickerType.Revert
			) {
				throw new Exception(
					"Command argument does not exist in Automation Document: " + cmdArgument
				);
			}

			// For edit commands, Place builds a coverage snippet and every other mode builds a
			// revert snippet.
			if (command is ICadEditCmd) {
				if (stickerMode == EStickerType.Place) {
					snippet = scriptDocument.BuildCoverageCommandSnippet(
						/*placingIt*/ true,
						/*cadCommandType*/ cmdArgument.CadCommandType,
						/*cadEntityList*/ selectedEntities
					);
				} else {
					snippet = BuildRevertCommandSnippet(
						cmdArgument.CadCommandType,
						selectedEntities,
						scriptDocument
					);
				}
			} else if (command is ICadFingerprintBasedCmd) {
				snippet = scriptDocument.NewCommand(cmdArgument.CadCommandType);

				// Adding the command argument to the command in order to get default values
				snippet.AddCommandArgsToList(cmdArgument);
				// Every argument in the fresh snippet is marked RevertSuppressed when reverting.
				if (stickerMode == EStickerType.Revert) {
					foreach (ICommandArgs commandArg in snippet.CommandArgsList) {
						((ICadCommandArgs) commandArg).ExecuteMode = EExecuteType.RevertSuppressed;
					}
				}
			} else {
				throw new Exception("Unexpected command type");
			}

			return snippet;
		}

		/// <summary>
		/// Only ReorderInputs restructure arguments skip the automation-entry check.
		/// </summary>
		private static bool MatchingAutomationEntryIsNeededForArg(ICadCommandArgs arg) {
			if (arg is IRestructureProductCmdArgs &&
				((IRestructureProductCmdArgs)arg).RestuctureAction == ERestructureAction.ReorderInputs
			) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Builds one command in which every existing argument is reapplied as
		/// MovePlacementAfterPrev, followed by a revert entry for each selected entity.
		/// </summary>
		private static ICadCommand BuildRevertCommandSnippet(
			ECadCommandType cmdType,
			IEnumerable<ICadEntity> selectedEntities,
			ICadScriptDocument scriptDocument
		) {
			ICadCommand cmd = scriptDocument.NewCommand(cmdType);

			ICadEditCmd otherCmd = (ICadEditCmd)scriptDocument.FindFirstCommandWithName(
				CadCommandNames.GetCommandNameFromEnum(cmdType)
			);

			ICommandCoverage coverage = null;

			if (otherCmd != null) {
				coverage = otherCmd.GetCoverage(GetCadDocument());

				foreach (ICommandArgs args in otherCmd.CommandArgsList) {
					ICadCommandArgs revertAction = (ICadCommandArgs)((ICadCommandArgs)args).Clone();
					revertAction.ExecuteMode = EExecuteType.MovePlacementAfterPrev;

					cmd.AddCommandArgsToList(revertAction);
				}
			}

			foreach (ICadDagBase selectedEntity in selectedEntities) {
				// The short-circuit on a null otherCmd matters, because coverage is only assigned
				// when otherCmd exists.
				if (otherCmd == null || coverage.LookupEntity(selectedEntity).GoverningSticker == null) {
					IFingerprintBasedArgs revertAction = (IFingerprintBasedArgs)cmd.CreateCommandArgs();
					revertAction.Fingerprint = selectedEntity.Fingerprint;

					revertAction.ExecuteMode = EExecuteType.RevertSuppressed;
					cmd.AddCommandArgsToList(revertAction);
				} else {
					IFingerprintBasedArgs revertAction = (IFingerprintBasedArgs)coverage.LookupEntity(selectedEntity).GoverningSticker.Clone();
					revertAction.Fingerprint = selectedEntity.Fingerprint;

					// The entity gets its governing sticker back: GeometricRelationship reverts
					// only the annotation, and other types move the placement after the previous
					// one.
					revertAction.ExecuteMode = cmdType == ECadCommandType.GeometricRelationship ?
						EExecuteType.RevertOnlyAnnotation :
						EExecuteType.MovePlacementAfterPrev
					;
					cmd.AddCommandArgsToList(revertAction);
				}
			}

			return cmd;
		}

		public IScriptOutputArgs CopyPart(
			ICadPart partToCopy,
			ICadScriptDocument scriptDocument,
			out ICadPart newlyCreatedPart
		) {
			// The copy is made from the root of any copy chain, but stickers and GD&T are copied
			// from partToCopy itself.
			ICadPart source = FindOriginalSourceComponent(partToCopy, scriptDocument) as ICadPart;

			IRestructureProductCmdArgs copyPartArgs = RestructureProductCommand.CreateCopyPartArgs(source);

			IScriptOutputArgs returnedArgs = ModifyAndRegenerate(
				copyPartArgs,
				EStickerType.Place,
				scriptDocument
			);

			// The out part stays null when placement fails; a later step's failure still leaves
			// the part set.
			newlyCreatedPart = null;

			if (returnedArgs.Success) {
				newlyCreatedPart = CadProduct.FindPartByFingerprint(copyPartArgs.CopyPart_DestinationPartFP);

				returnedArgs = CopyStickersToEntity(
					partToCopy,
					newlyCreatedPart,
					scriptDocument
				);

				if (returnedArgs.Success) {
					returnedArgs = CopyAllGdtStickers(
						partToCopy,
						newlyCreatedPart,
						scriptDocument
					);
				}
			}

			return returnedArgs;
		}

		/// <summary>
		/// Same flow as CopyPart, with instance stickers copied between the entity stickers and the
		/// GD&amp;T stickers; a failure skips the later steps.
		/// </summary>
		public IScriptOutputArgs CopyAssembly(
			ICadAssembly assemblyToCopy,
			ICadScriptDocument scriptDocument,
			out ICadAssembly newlyCreatedAssembly
		) {
			ICadAssembly assemblyBeingCopied = FindOriginalSourceComponent(assemblyToCopy, scriptDocument) as ICadAssembly;

			IRestructureProductCmdArgs copyAssemblyAction = RestructureProductCommand.CreateCopyAssemblyArgs(assemblyBeingCopied);

			IScriptOutputArgs cmdArgs = ModifyAndRegenerate(
				copyAssemblyAction,
				EStickerType.Place,
				scriptDocument
			);

			newlyCreatedAssembly = null;

			if (cmdArgs.Success) {
				newlyCreatedAssembly = CadProduct.FindAssemblyByFingerprint(
					copyAssemblyAction.CopyAssembly_DestinationAssemblyFP
				);

				cmdArgs = CopyStickersToEntity(
					assemblyToCopy,
					newlyCreatedAssembly,
					scriptDocument
				);

				if (cmdArgs.Success) {
					cmdArgs = CopyAllInstanceStickers(
						assemblyToCopy,
						newlyCreatedAssembly,
						scriptDocument
					);
				}

				if (cmdArgs.Success) {
					cmdArgs = CopyAllGdtStickers(
						assemblyToCopy,
						newlyCreatedAssembly,
						scriptDocument
					);
				}
			}

			return cmdArgs;
		}

		/// <summary>
		/// Follows the first copy action found, recursively. For example, C copied from B, which
		/// was copied from A, returns A; a component with no copy action returns itself.
		/// </summary>
		private static ICadDagComponent FindOriginalSourceComponent(
			ICadDagComponent component,
			ICadScriptDocument scriptDocument
		) {
			foreach (IRestructureProductCmdArgs cmdArg in scriptDocument.GetCommandArgsForCommandTypeAndEntity(
				ECadCommandType.RestructureProduct,
				component,
				CadProduct
			)) {
				if (cmdArg.RestuctureAction == ERestructureAction.CopyPart) {
					return FindOriginalSourceComponent(
						CadProduct.FindPartByFingerprint(
							cmdArg.CopyPart_SourcePartFP
						),
						scriptDocument
					);

				}
				if (cmdArg.RestuctureAction == ERestructureAction.CopyAssembly) {
					return FindOriginalSourceComponent(
						CadProduct.FindAssemblyByFingerprint(
							cmdArg.CopyAssembly_SourceAssemblyFP
						),
						scriptDocument
					);
				}
			}

			return component;
		}

		private IScriptOutputArgs CopyAllInstanceStickers(
			ICadAssembly sourceAssembly,
			ICadAssembly destinationAssembly,
			ICadScriptDocument scriptDocument
		) {
			IScriptOutputArgs returnArgs = CoreScriptOutputArgs.SucceededArgs;

			int instanceCount = 0;
			// Pairs source instances with destination instances by position. With three source
			// instances and a destination that has two, the third instance fails.
			foreach (ICadInstance sourceInstance in sourceAssembly.Instances) {
				foreach (IRestructureProductCmdArgs cmdArg in scriptDocument.GetCommandArgsForCommandTypeAndEntity(
					ECadCommandType.RestructureProduct,
					sourceInstance,
					CadProduct
				)) {
					IRestructureProductCmdArgs restructureArguments = null;

					switch (cmdArg.RestuctureAction) {

						case ERestructureAction.CreateInstance:
							restructureArguments = RestructureProductCommand.CreateCreateInstanceArgs(
								CadProduct.FindEntityByFingerprint(
									cmdArg.CreateInstance_SourceComponentFP
								) as ICadDagComponent,
								destinationAssembly
							);
							break;

						case ERestructureAction.CopyInstanceToAssembly:
							restructureArguments = RestructureProductCommand.CreateCopyInstanceToAssemblyArgs(
								CadProduct.FindEntityByFingerprint(
									cmdArg.CopyInstanceToAssembly_SourceInstanceFP
								) as ICadInstance,
								destinationAssembly,
								cmdArg.CopyInstanceToAssembly_InstanceTransform
							);
							break;
					}

					if (restructureArguments != null) {
						returnArgs = ModifyAndRegenerate(
							restructureArguments,
							EStickerType.Place,
							scriptDocument
						);

						if (!returnArgs.Success) {
							// This break leaves only the inner loop; the outer check below then
							// stops the whole copy.
							break;
						}
					}
				}

				if (returnArgs.Success) {
					if (instanceCount < destinationAssembly.InstanceCount) {
						returnArgs = CopyStickersToEntity(
							sourceInstance,
							FindCopiedInstanceInAssembly(
								sourceInstance,
								destinationAssembly
							),
							scriptDocument
						);
					} else {
						// This is really no more than a Debug.WriteLine, but it seems
						// to be the only way we have to cough up in the face of an error.
						Console.WriteLine(
							"Unable to copy an action:  missing an instance in the new assembly."
						);

						returnArgs = CoreScriptOutputArgs.FailedArgs.WithMessage(
							"Unable to copy an action:  missing an instance in the new assembly."
						);
					}
				}

				if (!returnArgs.Success) {
					break;
				}

				instanceCount++;
			}

			return returnArgs;
		}

		/// <summary>
		/// Skips 3D annotations and stops at the first failure; a destination with fewer GD&amp;T
		/// annotations than copied source annotations fails.
		/// </summary>
		private IScriptOutputArgs CopyAllGdtStickers(
			ICadDagComponent sourceComponent,
			ICadDagComponent destinationcComponent,
			ICadScriptDocument scriptDocument
		) {
			IScriptOutputArgs returnArgs = CoreScriptOutputArgs.SucceededArgs;

			int count = 0;
			foreach (ICadGdtAnnotation sourceGdt in sourceComponent.GdtAnnotations.Where(gdt => !gdt.IsAnnotation3D)) {
				if (count < destinationcComponent.GdtCount) {
					ICadGdtAnnotation destinationGdt = FindCopiedGdtInComponent(sourceGdt, destinationcComponent);

					returnArgs = CopyStickersToEntity(
							sourceGdt,
							destinationGdt,
							scriptDocument
						);
				} else {
					// This is really no more than a Debug.WriteLine, but it seems
					// to be the only way we have to cough up in the face of an error.
					Console.WriteLine(
						"Unable to copy an action:  missing a GD&T annotation in the new part."
					);

					returnArgs = CoreScriptOutputArgs.FailedArgs.WithMessage(
						"Unable to copy an action:  missing a GD&T annotation in the new part."
					);
				}

				if (!returnArgs.Success) {
					break;
				}

				count++;
			}

			return returnArgs;
		}

		private static ICadGdtAnnotation FindCopiedGdtInComponent(
			ICadGdtAnnotation gdtToSearchFor,
			ICadDagComponent componentToSearch
		) {
			// The source fingerprint must be a GdtFingerprint, or the cast throws.
			return componentToSearch.FindGdtByFingerprint(
				(GdtFingerprint)gdtToSearchFor.Fingerprint
			);
		}

		/// <summary>
		/// Returns the first instance whose original name, referenced entity (compared with ==) and
		/// transform all match, or null if none match.
		/// </summary>
		private static ICadDagBase FindCopiedInstanceInAssembly(
			ICadInstance instanceToSearchFor,
			ICadAssembly assemblyToSearch
		) {

			foreach (ICadInstance instance in assemblyToSearch.Instances) {
				if (instance.OriginalPublishedName == instanceToSearchFor.OriginalPublishedName &&
					instance.OriginalReferencedEntity == instanceToSearchFor.OriginalReferencedEntity &&
					instance.OriginalTransform.Equals(instanceToSearchFor.OriginalTransform)
				) {
					return instance;
				}
			}

			return null;
		}
		#endregion Copying Entities




		#region Individual Copy and Modify
		/// <summary>
		/// Applies with no entity selection and GeometricRelationship as the downstream marker,
		/// through the checking add.
		/// </summary>
		private IScriptOutputArgs ModifyAndRegenerate(
			 IFingerprintBasedArgs restructureAction,
			 EStickerType addOrRemove,
			 ICadScriptDocument scriptDocument
		) {
			return ModifyAndRegenerate(
				restructureAction,
				null,
				addOrRemove,
				ECadCommandType.GeometricRelationship,
				scriptDocument
			);
		}

		private IRestructureProductCmd xRestructureProductCommand;
		/// <summary>
		/// Created once per controller from a new CoreCommandSet, and used here only to build
		/// restructure arguments; it is null if the set returns another type.
		/// </summary>
		private IRestructureProductCmd RestructureProductCommand {
			get {
				if (xRestructureProductCommand == null) {
					xRestructureProductCommand =
						new CoreCommandSet().GetNewCommandInstance(
							CadCommandNames.RestructureProductCmd
						) as IRestructureProductCmd;
				}

				return xRestructureProductCommand;
			}
		}
		#endregion
	}
	#endregion
}
