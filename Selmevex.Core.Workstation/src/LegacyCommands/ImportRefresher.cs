/*
 * Refreshes imported CAD data. It saves the project, snapshots entity fingerprints, regenerates
 * the recipe and then either keeps the new document or rolls back. OnPreExecute captures the
 * pre-refresh document, the old cache location and beforeFingerprints. OnExecute regenerates the
 * whole script or only the selected import action, then the downstream commands. OnPostExecute
 * restores the saved document when the refresh left no data, or disposes it and rebinds the
 * renderer. Because the fields carry state between these three steps, they must run in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Component.Caching.Interfaces.Manager;

namespace Selmevex.Core.Workstation.LegacyCommands {
    public abstract class ImportRefresher : Refresher {
        IRenderToolkit renderToolkit;
        IScriptOutputArgs output;
        ICadDocument preRefreshDocument;
        string oldCacheLocation;
        List<ICoreFingerprint> beforeFingerprints;
        /// <summary>
        /// -1 means no import action was chosen. The whole script is then regenerated, and the
        /// refresh moves the cache and detaches the current document as for a brand-new file.
        /// </summary>
        int selectedImportAction = -1;

        [CoreCommandParameter("RenderToolkit", "RenderToolkit")]
        public IRenderToolkit RenderToolkit {
            set {
                renderToolkit = value;
                // Re-evaluated because OnEvaluateCanExecute requires a render toolkit.
                EvaluateCanExecute();
            }
        }

        [CoreCommandParameter("SelectedImportActionId", "SelectedImportActionId")]
        public int SelectedImportActionIdParameter {
            set {
                selectedImportAction = value;
            }
        }

        protected ImportRefresher(string displayText, string detailedDisplayText) : base(displayText, detailedDisplayText) {
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter) {
            progressTracker.SetStatus("Refreshing...");
            // Two progress items: the import regeneration and the downstream regeneration; the
            // second is finished only when the first succeeds.
            progressTracker.Init(2);
            if (selectedImportAction == -1) {
                output = Recipe.RegenerateScript(ECadCommandType.UNKNOWN, ECadCommandType.UNKNOWN, progressTracker.CreateSubtracker());
            }
            else {
                if (CadProduct != null) {
                    // Entities from the selected action and from every argument of the first
                    // RestructureProductCmd are collected and purged before the action
                    // regenerates. Distinct drops an entity gathered twice, for example one found
                    // under both the import action and a restructure argument.
                    List<ICadEntity> deadEntities = Recipe.GatherDeadEntities(selectedImportAction, CadProduct);
                    IRestructureProductCmd restructureProductCmd = (IRestructureProductCmd) Recipe.FindFirstCommandWithName("RestructureProductCmd");
                    if (restructureProductCmd != null) {
                        foreach(ICommandArgs args in restructureProductCmd.CommandArgsList) {
                            deadEntities.AddRange(Recipe.GatherDeadEntities(args.ActionId, CadProduct));
                        }
                    }

                    CadProduct.Purge(deadEntities.Distinct().ToList(), selectedImportAction);
                }

                output = Recipe.RegenerateSingleArg(selectedImportAction, progressTracker.CreateSubtracker());
            }

            progressTracker.FinishedItem();

            // With no document or no root assembly, fingerprint entity ids are fixed against null
            // and no IsNew flags are cleared.
            if (CadDocument == null || CadDocument.GetProduct().RootAssembly == null) {
                Recipe.FixFingerprintEntityIds(null);
            }
            else {
                ICadProduct product = CadDocument.GetProduct();
                // Rebuilt before any fingerprint is resolved against the regenerated product.
                product.RebuildFastNameIndex();
                Recipe.FixFingerprintEntityIds(product);
                // Filled in OnPreExecute; it is an empty list when there was no product then, so
                // the loop does nothing.
                foreach (ICoreFingerprint beforeFingerprint in beforeFingerprints) {
                    // Entity fingerprints have their ids rebound to the new product before the
                    // lookup below.
                    if (beforeFingerprint is EntityFingerprint entityFingerprint) {
                        entityFingerprint.FixEntityId(product);
                    }
                    var correspondingEntity = product.FindEntityByFingerprint(beforeFingerprint);
                    if (correspondingEntity != null) {
                        // This entity was new during import an entity with the same fingerprint
                        // exists after refresh, so don't show it in the view.
                        correspondingEntity.IsNew = false;
                    }
                }
                
            }
            // Dropped so the snapshot is not held after the refresh.
            beforeFingerprints = null;
            // Downstream commands are regenerated only when the import step succeeded. The range
            // runs from the command GetNextCommandInOrder returns to the subclass's
            // DownStreamCommandType. On failure, output keeps the import step's result.
            if (output.Success) {
                Recipe.ForceInspectionPlanningRefresh();
                output = Recipe.RegenerateScript(Recipe.GetNextCommandInOrder(ECadCommandType.UNKNOWN),
                                                 DownStreamCommandType, progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }
            
        }

        /// <summary>
        /// Given by each subclass as the end type of the downstream RegenerateScript call.
        /// </summary>
        protected abstract ECadCommandType DownStreamCommandType { get; }

        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null) {
            // Reset so a previous run's document and cache path cannot leak into this one.
            preRefreshDocument = null;
            oldCacheLocation = null;

            ClearSelection();

            // Yes leads to a file prompt and a save, and No continues unsaved. A cancelled prompt,
            // a cancelled file choice or a failed save returns false, which aborts the refresh.
            if (!IsProjectSaved) {
                // when we refresh, we need to completely reload the project in some cases that we can't handle.
                // so make sure we're saved and the cache dir is deleted.

                ConfirmationResponse response = ConfirmSave(userInputService);
                if (response == ConfirmationResponse.Yes) {
                    string fileName = GetFileToSaveProjectAs(userInputService);
                    if (fileName == null) {
                        response = ConfirmationResponse.Cancel;
                    }
                    else {
                        ICommandOutputArgs saveArgs = SaveProject(fileName, new ProgressTracker());
                        if (!saveArgs.Success) {
                            ProjectSaver.HandlePossibleSaveError(saveArgs, userInputService);
                            response = ConfirmationResponse.Cancel;
                        }
                        else {
                            IsProjectSaved = true;
                        }
                    }
                }

                if (response == ConfirmationResponse.Cancel) {
                    return false;
                }
            }

            // A failed flush is only logged; the refresh continues.
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.None) {
                if (!CoreCacheManager.Instance.FlushCacheDocuments())
                    LoggingDocument.Instance.Log(LoggingLevel.Error, "error", "Error flushing cache documents during refresh");
            }

            // The snapshot lets OnExecute clear IsNew on entities whose fingerprint still matches
            // after the refresh.
            beforeFingerprints = new List<ICoreFingerprint>();
            if (CadProduct != null) {
                beforeFingerprints.AddRange(CadDocument.GetProduct().AllEntities.Select(c => c.Fingerprint));
            }

            if (selectedImportAction == -1) {
                // we're importing a brand-new file
                if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.None) {
                    // The current location is kept so OnPostExecute can move back to it after a
                    // failure or delete it after a success. The new location is derived from it
                    // without deleting anything existing.
                    oldCacheLocation = CoreCacheManager.Instance.GetCacheLocation();
                    if (!CoreCacheManager.Instance.SetCacheLocation(ApplicationInfo.GetCacheDirectoryName(oldCacheLocation), deleteExisting: false))
                        LoggingDocument.Instance.Log(LoggingLevel.Error, "error", "Error setting cache location during refresh");
                }

                // Kept for rollback in OnPostExecute, or disposed there once the refresh succeeds.
                preRefreshDocument = CadDocument;
                if (CadDocument != null) {
                    // CadDocument is accessed by the renderToolkit's SetDocument method; set it to null temporarily
                    CadDocument = null;
                    if (renderToolkit != null) {
                        renderToolkit.SetDocument(null);
                    }
                }
            }
            else {
                // make sure we don't have a hiccup of rendering a ton of stuff, which takes time
                renderToolkit.SetDocument(null);
            }
            return true;
        }

        protected override void OnPostExecute(IUserInputService userInputService) {
            // A missing document, or one without data, counts as a failed refresh: the pre-refresh
            // document, cache location and renderer binding are restored.
            if (CadDocument == null || !CadDocument.HasAnyData) {
                CadDocument = preRefreshDocument;

                // Only a brand-new import moved the cache, so only then is it moved back to
                // oldCacheLocation, passing true for deleteExisting.
                if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.None && selectedImportAction == -1) {
                    if (!CoreCacheManager.Instance.SetCacheLocation(oldCacheLocation, true))
                        LoggingDocument.Instance.Log(LoggingLevel.Error, "error", "Error deleting cache location after refresh error");
                }

                if (renderToolkit != null) {
                    renderToolkit.SetDocument(preRefreshDocument);
                }

                // Suppressed attributes from every import argument are reapplied to the restored
                // product's entities.
                ICommand importCommand = Recipe.FindFirstCommandWithName("ImportCmd");
                if (importCommand != null) {
                    UpdateImportCommandSuppressedAttributes(importCommand.CommandArgsList.Cast<IImportExportCmdArgs>());
                }

                // force this to be an error so that the tab is open to show the errors.
                output.Success = false;
                output.ErrorMessage += "\nRefresh aborted.";
            }
            else {
                // On success the pre-refresh document is no longer needed.
                if (preRefreshDocument != null) {
                    preRefreshDocument.Dispose();
                    preRefreshDocument = null;
                }
                // The renderer is rebound after a brand-new import, or when it no longer shows the
                // current document. Only in that case is the old cache location deleted, and only
                // if one was saved.
                if (selectedImportAction == -1 || (renderToolkit != null && renderToolkit.GetDocument() != CadDocument)) {
                    if (renderToolkit != null) {
                        renderToolkit.SetDocument(CadDocument);
                    }
                    // the doc was recreated, so nuke the old
                    if (oldCacheLocation != null && CoreCacheManager.Instance.GetCacheMode() != ECacheMode.None && !CoreCacheManager.Instance.DeleteCacheLocation(oldCacheLocation))
                        LoggingDocument.Instance.Log(LoggingLevel.Error, "error", "Error deleting old cache location after refresh");
                }
            }

            // Both branches end here: duplicate fingerprint targets are reported, errors and
            // warnings are shown, and the project is marked unsaved.
            CheckForRegenerationProblems(output);
            HandleRefreshErrorsAndWarnings(userInputService, output);
            IsProjectSaved = false;

            ReselectViewAfterRefresh();
        }

        /// <summary>
        /// For each import argument, builds a map from every standard object type to that
        /// argument's suppressed attributes. It then finishes attribute import on every entity
        /// created by that argument's action, using the list for the entity's type.
        /// </summary>
        void UpdateImportCommandSuppressedAttributes(IEnumerable<IImportExportCmdArgs> argsList) {
            // nothing to do without a product
            if (CadProduct == null) {
                return;
            }

            foreach (IImportExportCmdArgs importArgs in argsList) {
                int actionId = importArgs.ActionId;
                var objectTypeIdAttributesMap = new Dictionary<DynamicObjectTypeId, IList<string>>();
                foreach (IDynamicObjectType type in StandardDynamicObjectTypes.AllTypes) {
                    objectTypeIdAttributesMap[type.Id] = importArgs.GetSuppressedAttributes(type.Id);
                }

                foreach (ICadEntity entity in CadProduct.AllEntities.Where(entity => entity.ActionId == actionId)) {
                    entity.FinishAttributeImport(actionId, objectTypeIdAttributesMap[entity.ObjectType.Id], false);
                }
            }
        }

        /// <summary>
        /// Clears the selected frame and view, then selects the product's default view if there is
        /// one; with no document nothing changes.
        /// </summary>
        void ReselectViewAfterRefresh() {
            if (CadDocument == null) {
                return;
            }

            INamedView newDefaultView = CadDocument.GetProduct().GetDefaultView();
            // clear the selected frame and the selected view
            viewSelectionParameter.SetSelectedAnimationFrame(AnimationSequenceId.InvalidId, ViewId.InvalidId);
            viewSelectionParameter.ViewId = ViewId.InvalidId;
            if (newDefaultView != null) {
                viewSelectionParameter.ViewId = newDefaultView.ViewId;
            }
        }

        /// <summary>
        /// Executable only with a render toolkit and a recipe that contains an ImportCmd.
        /// </summary>
        protected override bool OnEvaluateCanExecute() {
            return renderToolkit != null && Recipe.FindFirstCommandWithName("ImportCmd") != null;
        }

        /// <summary>
        /// Within each fingerprint-based command, adds a problem for every argument whose
        /// DagEntityFingerprint has an entity id already claimed by an earlier argument of the same
        /// command. Arguments without an entity id are skipped, and ids are tracked per command.
        /// Example: arguments with ids 5, 7 and 5 give one problem, for the third.
        /// </summary>
        void CheckForRegenerationProblems(IScriptOutputArgs output) {
            foreach (ICadCommand command in Recipe.GetAllCommands()) {
                if (command is ICadFingerprintBasedCmd) {
                    Hashtable faceFingerprints = new Hashtable();
                    foreach (IFingerprintBasedArgs args in command.CommandArgsList) {
                        if (args.Fingerprint is DagEntityFingerprint fingerprint) {
                            if (fingerprint.EntityId.HasValue) {
                                if (faceFingerprints.Contains(fingerprint.EntityId)) {
                                    string problemMessage = "Entity with duplicate action: " + args.Fingerprint?.ToString();
                                    output.AddProblem(problemMessage, args, fingerprint.Name);
                                }
                                else {
                                    faceFingerprints.Add(fingerprint.EntityId, args);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
