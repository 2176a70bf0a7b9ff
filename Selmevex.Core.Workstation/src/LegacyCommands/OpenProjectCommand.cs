/*
 * Opens a saved project in three phases that share state through private fields. Pre-execute asks
 * whether to save the current project and which file to open. Execute saves if requested, tears
 * down the current recipe, geometry and kernel, then loads the project document, the recipe and
 * the geometry in that order. After loading, a chain of conversions rewrites legacy recipe
 * content: hide/show views, text comments and process bindings. Post-execute reports errors and
 * resets the selected view. A failed load clears all loaded data again and deletes the cache
 * location when caching is enabled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Manager;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Project;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Primitives.TextGeneration;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Documents.Script.Commands;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    /// <summary>
    /// Relies on base-class members such as ConfirmSave, GetFileToSaveProjectAs, SaveProject and
    /// HandlePossibleSaveError for the save-before-open step. It also uses the shared Recipe,
    /// CadDocument and ProjectDoc properties.
    /// </summary>
    public class OpenProjectCommand : ProjectSaver
    {
        /// <summary>
        /// Supplied through the RenderToolkit command parameter and used only in post-execute to
        /// display the document. When it is null, an error is logged instead.
        /// </summary>
        private IRenderToolkit renderToolkit;
        /// <summary>
        /// Path chosen by the user. Null means there is nothing to open; the field is reset after
        /// post-execute and also when the save step fails.
        /// </summary>
        private string fileToOpen;
        /// <summary>
        /// Outcome of the load. It stays null when no load was attempted, which post-execute treats
        /// as nothing to report.
        /// </summary>
        private ICommandOutputArgs newProjectResults;
        /// <summary>
        /// Answer to the save prompt, carried from pre-execute to execute. Yes means save first;
        /// Cancel means do nothing.
        /// </summary>
        private ConfirmationResponse confirmationResponse;
        /// <summary>
        /// Result of saving the current project. It defaults to success when no save was requested.
        /// </summary>
        private ICommandOutputArgs saveResult;
        /// <summary>
        /// Save-as target returned by GetFileToSaveProjectAs. A null value turns the whole command
        /// into a cancel.
        /// </summary>
        private string overrideFilename;
        private ICoreRenderer renderView;

        /// <summary>
        /// Gets the command name.
        /// </summary>
        public override string CommandName
        {
            get { return "OpenProject"; }
        }

        /// <summary>
        /// Constructs a new OpenProjectCommand.
        /// </summary>
        public OpenProjectCommand()
            : base("&Open Project...", "Open a Core project file")
        {
            // EvaluateCanExecute below is empty, so this class never recomputes the flag after the
            // constructor sets it.
            CanExecute = true;
        }

        /// <summary>
        /// The attribute binds the named command parameter to this write-only setter.
        /// </summary>
        [CoreCommandParameter("RenderToolkit", "RenderToolkit")]
        public IRenderToolkit RenderToolkit
        {
            set { renderToolkit = value; }
        }

        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderViewParameter
        {
            set { renderView = value; }
        }

        /// <summary>
        /// Pre-execution steps for a command.
        /// </summary>
        /// <param name="userInputService">Service provides for all possible user interaction scenarios.</param>
        /// <param name="commandParameter">Optional parameter.</param>
        /// <returns>True if the command's class can be executed.</returns>
        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            // Reset so a path left from an earlier run cannot be opened again by accident.
            fileToOpen = null;

            this.confirmationResponse = ConfirmSave(userInputService);
            // When the user wants to save, a save-as name is requested. Dismissing that dialog
            // (null) downgrades the answer to Cancel, so nothing is saved or opened.
            if (this.confirmationResponse == ConfirmationResponse.Yes)
            {
                this.overrideFilename = this.GetFileToSaveProjectAs(userInputService);
                if (this.overrideFilename == null)
                {
                    this.confirmationResponse = ConfirmationResponse.Cancel;
                }
            }

            // Any answer other than Cancel, such as No, goes straight to the file dialog without
            // saving.
            if (this.confirmationResponse != ConfirmationResponse.Cancel)
            {
                fileToOpen = userInputService.GetFileNameForProjectToOpen();
                if (fileToOpen != null)
                {
                    // Selection is cleared only when a file was actually picked, so cancelling
                    // leaves the current selection intact.
                    ClearSelection();
                }
            }

            // if we try to open a new project - the current recipe is marked as stale
            if (fileToOpen != null)
            {
                Recipe.Stale = true;
            }

            // False whenever the save prompt or the open dialog was cancelled. This is the signal
            // to the base command whether to continue to OnExecute.
            return fileToOpen != null;
        }

        /// <summary>
        /// Execute command.
        /// </summary>
        /// <param name="progressTracker">Used to monitor command execution progress.</param>
        /// <param name="commandParameter">Additional parameter specific to this command.</param>
        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // Preset to success so that the check below passes when the user chose not to save.
            this.saveResult = CoreCommandOutputArgs.SucceededArgs;
            // save any project changes... only prompt (above) if we have a valid project file to save
            if (this.confirmationResponse == ConfirmationResponse.Yes)
            {
                this.saveResult = this.SaveProject(this.overrideFilename, progressTracker);
            }

            this.newProjectResults = null;
            // The new project is loaded only after a successful save. Otherwise fileToOpen is
            // cleared, so post-execute reports only the save error and no load error.
            if (this.saveResult.Success && this.confirmationResponse != ConfirmationResponse.Cancel)
            {
                this.newProjectResults = CreateNewProject(progressTracker);
            }
            else
            {
                this.fileToOpen = null;
            }
        }

        /// <summary>
        /// Shows command results.
        /// </summary>
        /// <param name="userInputService">Service provides for all possible user interaction scenarios.</param>
        protected override void OnPostExecute(IUserInputService userInputService)
        {
            // Passes the current CadDocument to the renderer: the newly loaded geometry, or null
            // after a failed load.
            ClearCadDocumentIfNull(CadDocument);
            // The save error, if any, is shown before any load error.
            HandlePossibleSaveError(this.saveResult, userInputService);
            if (this.fileToOpen != null)
            {
                if (this.newProjectResults != null && !this.newProjectResults.Success)
                {
                    string errMessage;
                    // A non-empty recipe with no geometry gets the longer message, which points
                    // the user to Refresh Import.
                    if (CommandEnteredWithoutProject())
                    {
                        const string errFormatMsg = "Could not open the geometry portion of the project.\r\n" +
                                                    "        Error: {0}\r\n" +
                                                    "Use 'Edit-&gt;Refresh Import' to recover the project.";
                        errMessage = string.Format(CultureInfo.CurrentUICulture, errFormatMsg,
                            this.newProjectResults.ErrorMessage);
                    }
                    else
                    {
                        errMessage = this.newProjectResults.ErrorMessage;
                    }
                    userInputService.ShowErrorMessage(errMessage);
                }

                // Both fields are cleared so the next invocation starts clean.
                this.fileToOpen = null;
                this.newProjectResults = null;
            }
            // Runs on every path, including cancel and failure.
            SetNewProjectViewAndContext();
        }

        /// <summary>
        /// Clears the selected animation frame and view. It then selects the product's default view
        /// when geometry with a product and a default view exists. The context view is cleared in
        /// every case.
        /// </summary>
        private void SetNewProjectViewAndContext()
        {
            viewSelectionParameter.SetSelectedAnimationFrame(AnimationSequenceId.InvalidId, ViewId.InvalidId);
            viewSelectionParameter.ViewId = ViewId.InvalidId;
            if (CadDocument != null && CadDocument.GetProduct() != null)
            {
                var defaultView = CadDocument.GetProduct().GetDefaultView();
                if (defaultView != null)
                {
                    viewSelectionParameter.ViewId = defaultView.ViewId;
                }
            }

            ContextViewParameter = ViewId.InvalidId;
        }

        /// <summary>
        /// True when a recipe with content is present but no geometry document is loaded.
        /// </summary>
        private bool CommandEnteredWithoutProject()
        {
            return this.Recipe != null && !this.Recipe.IsEmpty && CadDocument == null;
        }

        /// <summary>
        /// Wraps the load with teardown and recovery. Existing data is cleared before opening, and
        /// any exception is logged and turned into a failed result. The kernel is shut down in the
        /// finally block on both success and failure. On failure, the loaded data is cleared again
        /// and the cache location is deleted when caching is on; a failed delete is only logged.
        /// </summary>
        private ICommandOutputArgs CreateNewProject(ProgressTracker progressTracker)
        {
            ICommandOutputArgs results = new CoreCommandOutputArgs();

            // A null path yields a failed result without touching the current project.
            if (this.fileToOpen == null) //Already checked
            {
                results.Success = false;
            }
            else
            {
                ClearDataBeforeOpeningNext();
                try
                {
                    // The result object is replaced here. If the call throws, the catch block
                    // fills in the fresh object created above.
                    results = OpenFileMaybeLegacy(this.fileToOpen, progressTracker);
                }
                catch (Exception e)
                {
                    LoggingDocument.Instance.Log(LoggingLevel.Error, "error", e.Message);
                    results.ErrorMessage = e.Message;
                    results.Success = false;
                }
                finally
                {
                    CleanupKernel();
                }
                // At this point the project has been opened. Some code paths return prior to setting
                // IsProjectSaved, so it is set speculatively here.
                IsProjectSaved = true;
                // IsProjectSaved is set before this check, so it is true even after a failed load.
                if (results.Success == false)
                {
                    // clear the loaded data and the cache location if an error occurred while opening the project
                    ClearDataBeforeOpeningNext();
                    if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.None &&
                        !CoreCacheManager.Instance.DeleteCacheLocation(CoreCacheManager.Instance.GetCacheLocation()))
                    {
                        LoggingDocument.Instance.Log(LoggingLevel.Error, "error", "Error deleting cache location after OpenProject error");
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Loads the three parts in order: project document, recipe, geometry. It returns at the
        /// first part that fails, with an error message naming the file. The progress tracker is
        /// set up for two items, finished after the recipe and after the geometry.
        /// </summary>
        private ICommandOutputArgs OpenFileMaybeLegacy(string fileName, ProgressTracker progressTracker)
        {
            progressTracker.Init(2);
            // Older extensions are mapped to the current one. For example, C:\p\a.cpx becomes
            // C:\p\a.cax, and a name with no extension such as C:\p\a gets .cax appended below.
            if (fileName.EndsWith(".cpx", StringComparison.OrdinalIgnoreCase) ||
                fileName.EndsWith(".cgx", StringComparison.OrdinalIgnoreCase))
            {
                // try to convert cpx/cgx extension to cax (when trying to open an old project)
                fileName = Path.Combine(Path.GetDirectoryName(fileName),
                    Path.GetFileNameWithoutExtension(fileName) + ".cax");
            }
            if (!fileName.EndsWith(".cax", StringComparison.InvariantCultureIgnoreCase))
            {
                fileName += ".cax";
            }

            var cmdStatus = CoreCommandOutputArgs.SucceededArgs;
            StandardDynamicObjectTypes.Clear();

            // The cache directory is derived from the project's file name only. A failure to set
            // it is logged, and the load continues without it.
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.None)
            {
                var cacheDirectoryName =
                    ApplicationInfo.GetCacheDirectoryName(Path.GetFileName(fileName), isCacheLocationExist: false);
                if (!CoreCacheManager.Instance.SetCacheLocation(cacheDirectoryName, deleteExisting: false))
                {
                    LoggingDocument.Instance.Log(LoggingLevel.Error, "error", "Error setting cache location in OpenProject command");
                }
            }

            // OpenCpxLegacyDocument returns an empty document when the file does not exist, so
            // null here means the file was read but did not yield a project document.
            ProjectDoc = OpenCpxLegacyDocument(GetCpxFileFullPath(fileName));
            if (ProjectDoc == null)
            {
                ProjectDoc = new CadProjectDocument();
                cmdStatus.ErrorMessage = string.Format(CultureInfo.CurrentUICulture, "Can't read project: {0}", Path.GetFullPath(fileName));
                cmdStatus.Success = false;
                return cmdStatus;
            }

            progressTracker.SetStatus("Loading recipe data...");
            string errMessage;
            // Success is judged by whether Recipe is set afterwards. errMessage is appended to the
            // failure text to give details.
            OpenScriptDocument(fileName, out errMessage, progressTracker.CreateSubtracker());
            if (Recipe == null)
            {
                errMessage = string.Format(CultureInfo.CurrentUICulture, "Can't read recipe: {0}",
                    Path.GetFullPath(GetAutomationFileFullPath(fileName)) + Environment.NewLine + errMessage);
                cmdStatus.ErrorMessage = errMessage;
                cmdStatus.Success = false;
                return cmdStatus;
            }
            progressTracker.FinishedItem();

            progressTracker.SetStatus("Loading geometry data...");
            // OpenGeometryDocument may write its own error into cmdStatus. On failure, that text
            // is placed after the "Can't read cached geometry" line.
            var legacyGeometryDoc = OpenGeometryDocument(GetGeometryFileFullPath(fileName), cmdStatus, Recipe, progressTracker.CreateSubtracker());
            //ASSUMPTION: Only place when geometry is initially set.
            if (legacyGeometryDoc != null)
            {
                // Cache documents are flushed only once geometry has been obtained, and only when
                // caching is enabled.
                if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.None && !CoreCacheManager.Instance.FlushCacheDocuments())
                {
                    LoggingDocument.Instance.Log(LoggingLevel.Error, "error", "Error flushing cache documents after OpenProject");
                }
                CadDocument = legacyGeometryDoc;
            }
            else
            {
                cmdStatus.ErrorMessage = string.Format(CultureInfo.CurrentUICulture, "Can't read cached geometry: {0}",
                    Path.GetFullPath(GetGeometryFileFullPath(fileName))) + Environment.NewLine + cmdStatus.ErrorMessage;
                cmdStatus.Success = false;
                return cmdStatus;
            }
            progressTracker.FinishedItem();
            // The name index is rebuilt before the conversions below, which query the product.
            this.CadProduct.RebuildFastNameIndex();
            ClearUnusedCoreCommandsParsedFromSelmevexDocs(Recipe, progressTracker);

            progressTracker.SetStatus("Refreshing...");
            // Last step: the project document receives the loaded geometry and recipe, and only
            // then is success reported.
            ProjectDoc.PostSerialize(CadDocument, Recipe);
            cmdStatus.Success = true;
            return cmdStatus;
        }

        #region Helpers for testing

        /// <summary>
        /// Virtual so it can be overridden. A missing file produces an empty project document
        /// rather than a failure. Otherwise the file is read through the format factory, the
        /// reader's error string is discarded, and the result is null when the document read is not
        /// a project document.
        /// </summary>
        protected virtual ICadProjectDocument OpenCpxLegacyDocument(string projectFileName)
        {
            ICadProjectDocument legacyDocument;
            if (!File.Exists(projectFileName))
            {
                legacyDocument = new CadProjectDocument();
            }
            else
            {
                IDataConnector connector = new CoreFileConnector
                {
                    FilePath = projectFileName
                };
                string errorStr;
                IDocument document = CoreToolkitFactory.Instance.GetFormat(EFactoryTypes.XpertCpxFile).RetrieveDocument(connector, out errorStr);
                legacyDocument = document as ICadProjectDocument;
            }
            return legacyDocument;
        }

        /// <summary>
        /// An empty name fails with "Empty Filename". A missing geometry file counts as success and
        /// returns a new empty CadDocument. Otherwise the file is imported and any import error is
        /// copied into cmdStatus, while whatever document the import produced is still returned.
        /// </summary>
        protected virtual ICadDocument OpenGeometryDocument(string fileName, ICommandOutputArgs cmdStatus, ICadScriptDocument recipe, ProgressTracker progressTracker)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                cmdStatus.Success = false;
                cmdStatus.ErrorMessage = "Empty Filename";
                return null;
            }

            if (!File.Exists(fileName))
            {
                cmdStatus.Success = true;
                return new CadDocument();
            }
            ICadDocument geometryDoc = null;
            var resultsStatus = ImportCmd.ImportCgxFile(fileName, ref geometryDoc, recipe, progressTracker);
            if (!resultsStatus.Success)
            {
                cmdStatus.Success = false;
                cmdStatus.ErrorMessage = resultsStatus.ErrorMessage;
            }

            return geometryDoc;
        }

        /// <summary>
        /// The recipe is read from recipePath, but the project file name is taken from the
        /// fileToOpen field. The extension check is case-sensitive, so C:\p\A.CAX is stored as
        /// C:\p\A.cax. The Import section is regenerated when a recipe was read.
        /// </summary>
        protected virtual void OpenScriptDocument(string recipePath, out string errorMessage, ProgressTracker progressTracker)
        {
            Recipe = CadScriptDocument.OpenRecipeFile(recipePath, false, out errorMessage, progressTracker.CreateSubtracker());
            if (Path.GetExtension(fileToOpen) != ".cax")
            {
                CurrentProjectFileName = Path.Combine(Path.GetDirectoryName(fileToOpen), Path.GetFileNameWithoutExtension(fileToOpen) + ".cax");
            }
            else
            {
                CurrentProjectFileName = fileToOpen;
            }
            if (Recipe != null)
            {
                Recipe.RegenerateScript(ECadCommandType.Import, ECadCommandType.Import, new ProgressTracker());
            }
        }

        /// <summary>
        /// Runs the legacy-to-current conversions in a fixed order. Fingerprint information is
        /// added first, before the steps that look up entities by fingerprint. Hide/show views are
        /// converted before comments, because that step clears IsLegacyHideView and so makes those
        /// views eligible for comment conversion. Each affected script section is regenerated after
        /// its data changes, and process bindings are handled last.
        /// </summary>
        private void ClearUnusedCoreCommandsParsedFromSelmevexDocs(ICadScriptDocument recipe, ProgressTracker progressTracker)
        {
            ICadProduct cadProduct = CadDocument.GetProduct();

            recipe.AddMissingFingerprintInformation(cadProduct);

            UpdateInitialAttributeValuesFromChangeAttributesCommands(recipe, cadProduct);

            ConvertHideShowToVisibilityAnnotation(recipe, cadProduct);
            ConvertVisibilityToCollapse(recipe, progressTracker);

            recipe.RegenerateScript(ECadCommandType.Animations,
                ECadCommandType.Animations, progressTracker.CreateSubtracker());

            recipe.RegenerateScript(ECadCommandType.ChangeAttributes,
                ECadCommandType.ChangeAttributes, progressTracker.CreateSubtracker());

            // Clear tesselation data before Remeasuring
            recipe.ForceInspectionPlanningRefresh();

            recipe.RegenerateScript(ECadCommandType.InspectionPlanning,
                ECadCommandType.InspectionPlanning, progressTracker.CreateSubtracker());
            
            recipe.RegenerateScript(ECadCommandType.ProcessPlanning,
                ECadCommandType.ProcessPlanning, progressTracker.CreateSubtracker());

            // Queries are refreshed against the product before the Queries section is regenerated.
            recipe.RefreshQueries(cadProduct, progressTracker.CreateSubtracker(), false);
            recipe.RegenerateScript(ECadCommandType.Queries,
                ECadCommandType.Queries, progressTracker.CreateSubtracker());

            ReplaceProcessBindingsIfNeeded(recipe, progressTracker, cadProduct);
        }

        /// <summary>
        /// Applies only when the product's work instruction table has a Step column but no Process
        /// column. Animation sequences bound to the Process column are rebound to Step with the
        /// same key value. Animations and ProcessPlanning are regenerated only when at least one
        /// binding changed; the out values from the table lookup are not used further.
        /// </summary>
        private static void ReplaceProcessBindingsIfNeeded(ICadScriptDocument recipe, ProgressTracker progressTracker, ICadProduct cadProduct)
        {
            DynamicAttributeId stepAttrId = default(DynamicAttributeId);
            string wiRowName = null;
            string processKeyColumnName = null;
            var workInstructionTable = cadProduct.ProcessPlanning.GetWorkInstructionTable(cadProduct,
                out stepAttrId, out wiRowName, out processKeyColumnName);
            if (workInstructionTable != null)
            {
                var processColExists = workInstructionTable.Columns.Contains("Process");
                var stepColExists = workInstructionTable.Columns.Contains("Step");
                var replaced = false;
                if (!processColExists && stepColExists)
                {
                    foreach (var animationSequence in recipe.Animations)
                    {
                        var oldBinding = animationSequence.WorkInstructionBinding;
                        if (oldBinding.ColumnName == "Process")
                        {
                            animationSequence.WorkInstructionBinding = new KeyCellBinding("Step", oldBinding.KeyValue);
                            replaced = true;
                        }
                    }

                    if (replaced)
                    {
                        recipe.RegenerateScript(ECadCommandType.Animations,
                            ECadCommandType.Animations, progressTracker.CreateSubtracker());
                        recipe.RegenerateScript(ECadCommandType.ProcessPlanning,
                            ECadCommandType.ProcessPlanning, progressTracker.CreateSubtracker());
                    }
                }

            }
        }

        /// <summary>
        /// Uses only the first command named ChangeAttributesCmd. For each attribute change that
        /// carries an original value, that value is written back to the entity matched by
        /// fingerprint. Changes whose entity is not found are skipped.
        /// </summary>
        private static void UpdateInitialAttributeValuesFromChangeAttributesCommands(ICadScriptDocument recipe, ICadProduct cadProduct)
        {
            var changeAttrsCmd = recipe.FindFirstCommandWithName("ChangeAttributesCmd");

            if (changeAttrsCmd == null)
            {
                return;
            }

            foreach (var changeAttrCmd in changeAttrsCmd.CommandArgsList.OfType<IChangeAttributesCommandArgs>())
            {
                foreach (var change in changeAttrCmd.AttributeValues)
                {
                    if (change.HasOriginalAttributeValue)
                    {
                        var cadEntity = cadProduct.FindEntityByFingerprint(changeAttrCmd.Fingerprint);
                        if (cadEntity != null)
                        {
                            cadEntity.SetOriginalValue(change.AttributeId, change.GetOriginalAttributeValue());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts each legacy hide view into an explicit show list. Views are drawn from the
        /// recipe and the product, and Union drops duplicates. A breadth-first walk starts at the
        /// root occurrence, and an item in the view's hide/show collection is pruned together with
        /// its whole subtree. Assemblies that are not collapse-tree roots are expanded into their
        /// visibility children; everything else reached is shown. Example: a root with child B in
        /// the collection and part C yields a show list of [C]. If the root itself is in the
        /// collection, the list ends up empty.
        /// </summary>
        private void ConvertHideShowToVisibilityAnnotation(ICadScriptDocument recipe, ICadProduct cadProduct)
        {
            if (CadProduct.RootOccurrence == null)
            {
                return;
            }

            var projectViews = recipe.Views.Union(cadProduct.Views)
                .Where(view => view.IsLegacyHideView);

            foreach (var namedView in projectViews)
            {
                var queue = new Queue<ICadEntity>();
                var shown = new List<ICadEntity>();

                queue.Enqueue(CadProduct.RootOccurrence);

                while (queue.Count > 0)
                {
                    var item = queue.Dequeue();
                    if (namedView.IsEntityInHideShowCollection(item.Fingerprint))
                    {
                        // Item should be hidden. No op
                    }
                    else
                    {
                        var assemblyOccurrence = item as ICadAssemblyOccurrence;
                        if (assemblyOccurrence != null && !assemblyOccurrence.IsRootOfCollapseTree)
                        {
                            foreach (var child in assemblyOccurrence.GetVisibilityChildren())

                            {
                                queue.Enqueue(child);
                            }
                        }
                        else
                        {
                            shown.Add(item);
                        }
                    }
                }

                namedView.ClearEntitiesToShow();
                foreach (var item in shown)
                {
                    namedView.AddEntityToShow(item.Fingerprint);
                }
                // Cleared so the view is not converted twice and becomes eligible for comment
                // conversion.
                namedView.IsLegacyHideView = false;
            }
        }

        /// <summary>
        /// Does nothing unless some view or animation frame has comments and is not a legacy hide
        /// view. The window height is computed once and applied to every view and frame view. The
        /// Annotations section is then regenerated.
        /// </summary>
        private void ConvertVisibilityToCollapse(ICadScriptDocument recipe, ProgressTracker progressTracker)
        {
            if (!HasViewOrFrameWithAnnotations(recipe)) return;
            // calc the scale for the views and frames and convert their annotations
            double windowHeightInInches = CalculateMinimumWindowHeightInInches(recipe);
            foreach (var view in recipe.Views)
            {
                ConvertVisibilityToCollapseForNamedView(view, windowHeightInInches);
            }
            foreach (var frame in recipe.Animations.SelectMany(anim => anim.Frames).Where(frame => frame != null && frame.ContainedView != null))
            {
                ConvertVisibilityToCollapseForNamedView(frame.ContainedView, windowHeightInInches);
            }
            recipe.RegenerateScript(ECadCommandType.Annotations,
                ECadCommandType.Annotations, progressTracker.CreateSubtracker());

        }
        private bool HasViewOrFrameWithAnnotations(ICadScriptDocument recipe)
        {
            if (recipe.Views.Any(HasAnnotationsAndIsNotHidden))
            {
                return true;
            }

            return recipe.Animations.SelectMany(a => a.Frames).Where(frame => frame != null && frame.ContainedView != null).Any(
                frame => HasAnnotationsAndIsNotHidden(frame.ContainedView));

        }
        private bool HasAnnotationsAndIsNotHidden(INamedView namedView)
        {
            return namedView.AnnotationCount > 0 && !namedView.IsLegacyHideView;
        }
        /// <summary>
        /// Scales the text height so that a 9-inch PDF window gives 1.0. For example, 9.0 gives 1.0
        /// and 4.5 gives 2.0. Values of 0.1 or less keep 1.0, which avoids dividing by zero or by a
        /// tiny number.
        /// </summary>
        private double CalculateMinimumWindowHeightInInches(ICadScriptDocument recipe)
        {
            double windowHeightInInches = 1.0;
            double geometryPieceMinimumDimension = FindMinimumWithExportPdfWindowHeight(recipe);
            if (geometryPieceMinimumDimension > 0.1)
            {
                windowHeightInInches = 9.0 / geometryPieceMinimumDimension;
            }
            return windowHeightInInches;
        }
        /// <summary>
        /// Only the first argument of the first ExportCmd is considered, and only when its file
        /// name ends in .pdf. Its options are copied into the PDF format's export preferences. The
        /// template's window height is used only when that template file exists; every other case
        /// returns the default of 9.0.
        /// </summary>
        private double FindMinimumWithExportPdfWindowHeight(ICadScriptDocument recipe)
        {
            var exportPdfWindowHeightInInches = 9.0; // A valid default
            var pdfExportCommand = (ICadCommand)recipe.FindFirstCommandWithName("ExportCmd");
            if (pdfExportCommand != null && pdfExportCommand.CommandArgumentCount >= 1)
            {
                var exportArgs = (IImportExportCmdArgs)pdfExportCommand.CommandArgsList.First();
                if (exportArgs.Filename.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
                {
                    var pdfFormat = CoreToolkitFactory.Instance.GetFormat(EFactoryTypes.Pdf);
                    if (pdfFormat != null)
                    {
                        var pdfPreferences = (IPdfExportPreferences)pdfFormat.ExportPreferences;
                        PreferenceOptionMapper.SetPreferencesFromOptions(exportArgs, (ICoreApplicationSettings)pdfPreferences);
                        if (pdfPreferences.GetTemplateSettings() != null &&
                            System.IO.File.Exists(pdfPreferences.GetTemplateSettings().TemplateFile))
                        {
                            exportPdfWindowHeightInInches = CPdfLibrary.FindExportPdfWindowHeightInInches(pdfPreferences.GetTemplateSettings().TemplateFile);
                        }
                    }
                }
            }
            return exportPdfWindowHeightInInches;
        }

        /// <summary>
        /// Turns each non-empty legacy comment into an AddAnnotationsCmd argument. Names run per
        /// view as Comment-&lt;view&gt;-01, -02 and so on; the counter advances only for non-empty
        /// text. The per-point height is 0.00308 × WindowSize × windowHeight for orthographic
        /// views. For perspective views it is 0.00055797 × camera distance ÷ tan(FieldOfView/2) ×
        /// windowHeight, with the tangent floored at 0.0001. Example: an orthographic view with
        /// WindowSize 10, windowHeight 1 and font size 10 gives 0.308 m. All annotations are
        /// cleared at the end, so empty comments are dropped.
        /// </summary>
        private void ConvertVisibilityToCollapseForNamedView(INamedView namedView, double windowHeightInInches)
        {
            if (namedView.AnnotationCount > 0 && !namedView.IsLegacyHideView)
            {
                var commentCount = 0;
                foreach (var legacyComment in namedView.Annotations)
                {
                    if (!string.IsNullOrEmpty(legacyComment.TextNote.Text))
                    {
                        var annotation = new Selmevex.Core.Framework.Annotation3d("Comment-" + namedView.PublishedName + (++commentCount).ToString("-00"),
                            CadProduct.RootAssembly.Fingerprint)
                        {
                            AnnotationText = legacyComment.TextNote.Text
                        };
                        float actualCoreHeightInMeters;
                        if (namedView.Projection == EViewProjectionMode.Orthographic)
                        {
                            // Conversion formula derived from oblique render to AT1 with camera height set differently.
                            actualCoreHeightInMeters = 0.00308f * namedView.WindowSize * (float)windowHeightInInches;
                        }
                        else
                        {
                            var distanceFromCamera = namedView.Position.DistanceBetween(legacyComment.TextNote.TextLocation);
                            var tanFov = Math.Tan(namedView.FieldOfView / 2.0);
                            if (tanFov < 0.0001)
                            {
                                tanFov = 0.0001;
                            }
                            actualCoreHeightInMeters = (float) (0.00055797 * distanceFromCamera / tanFov) * (float)windowHeightInInches;
                        }
                        annotation.TextHeightInMeters = actualCoreHeightInMeters * legacyComment.TextNote.Font.Size;
                        // Rounded to four decimal places so the value stored in the script is
                        // short.
                        annotation.TextHeightInMeters = (float) Math.Round(annotation.TextHeightInMeters, 4);
                        annotation.TextColor = legacyComment.TextNote.TextColor;
                        annotation.AnnotationPlaneNormal = namedView.ViewDirection.Scale(-1.0);
                        annotation.AnnotationPlaneUpDirection = new Vector3d(namedView.UpVector);
                        annotation.Font = legacyComment.TextNote.Font;
                        annotation.TextLocation = legacyComment.TextNote.TextLocation;
                        annotation.HorizontalAlignment = legacyComment.TextNote.HorizontalAlignment;
                        annotation.VerticalAlignment = legacyComment.TextNote.VerticalAlignment;
                        annotation.LeaderLineEndLocation = legacyComment.TextNote.LeaderLineEndLocation;
                        annotation.LeaderLineColor = legacyComment.TextNote.LeaderLineColor;
                        // Width uses the per-point height, not the font-scaled height, divided by
                        // 0.85.
                        annotation.TextBoundsWidth = legacyComment.TextNote.TextBoxWidth * actualCoreHeightInMeters / 0.85f;  // Use old AT1 font to save text size
                        annotation.OutlineWidth = legacyComment.TextNote.TextBoxWidth * actualCoreHeightInMeters / 0.85f;
                        annotation.TargetOccurrence = legacyComment.TargetOccurrenceFingerprint;
                        annotation.TargetOccurrenceCentroid = legacyComment.TargetOccurrenceCentroid;
                        annotation.TargetOccurrenceAmount = -1.0;

                        // Shifts the text origin by an offset computed from the rendered text's
                        // bounding box.
                        annotation.TextLocation.AddInPlace(AdjustDesiredAnnotationOriginIfOutlined(annotation));
                        var addCmdArgs = new AddAnnotationsCmdArgs("AddAnnotationsCmd") { Annotation3D = annotation };
                        // The argument goes into the Recipe property, and only that argument is
                        // regenerated rather than the whole section.
                        Recipe.AddCommandArg(addCmdArgs);
                        Recipe.RegenerateSingleArg(addCmdArgs.ActionId, new ProgressTracker());

                        // GD&T occurrences linked to the new annotation are added to the view's
                        // show list.
                        foreach (var gdtOccurrence in FindGdtOccurrencesFromAnnotation(annotation))
                        {
                            namedView.AddEntityToShow(gdtOccurrence.Fingerprint);
                        }
                    }
                }

                namedView.ClearAnnotations();
            }
        }

        /// <summary>
        /// Builds the text once to measure it. The offset is −width along the cross product of the
        /// up direction and the normal, plus height along the up direction itself. Example: width 2
        /// and height 1 give −2·up + 1·left.
        /// </summary>
        private Vector3d AdjustDesiredAnnotationOriginIfOutlined(IAnnotation3d annotation)
        {
            var adjustment = new Vector3d();

            var up = annotation.AnnotationPlaneUpDirection.Cross(annotation.AnnotationPlaneNormal);
            var left = new Vector3d(annotation.AnnotationPlaneUpDirection);

            RectangleF boundingBox = default(RectangleF);
            TextGenerator.BuildCoreFormatAnnotation(annotation, false, ref boundingBox);

            adjustment.ScaleAndAddInPlace(up, -boundingBox.Width);
            adjustment.ScaleAndAddInPlace(left, boundingBox.Height);

            return adjustment;
        }

        private IEnumerable<ICadGdtOccurrence> FindGdtOccurrencesFromAnnotation(IAnnotation3d annotation)
        {
            // Uses the first AddAnnotationsCmd in the recipe. Null is returned when the recipe has
            // none.
            var addCmd = (IAddAnnotationsCmd)Recipe.FindFirstCommandWithName("AddAnnotationsCmd");
            if (addCmd == null)
            {
                return null;
            }
            return addCmd.FindGdtOccurrencesFromAnnotation(annotation);
        }

        private void CleanupKernel()
        {
            // Shuts down and then drops the kernel, so the next use has to create a new one.
            CoreToolkitFactory.Instance.CadKernel?.KernelShutdown(true);
            CoreToolkitFactory.Instance.CadKernel = null;
        }

        /// <summary>
        /// Resets the shared state before a load and again after a failed one. It empties the file
        /// name, replaces the recipe with a new one, restarts action-id numbering, disposes and
        /// drops the geometry, and clears and shuts down the kernel.
        /// </summary>
        private void ClearDataBeforeOpeningNext()
        {
            // Clear current project file name and recipe
            CurrentProjectFileName = "";
            Recipe = new CadScriptDocument();
            CoreCommandArgs.ResetActionIdStartingValue();
            //Clear Geometry
            if (CadDocument != null)
            {
                CadDocument.Dispose();
                CadDocument = null;
            }

            //Clear kernel
            CoreToolkitFactory.Instance.CadKernel?.Clear();
            CleanupKernel();

            CurrentProjectFileName = string.Empty;
        }

        /// <summary>
        /// Passes the document to the render toolkit, logging an error if that is not possible.
        /// </summary>
        /// <param name="document">The document to render, may be null.</param>
        private void ClearCadDocumentIfNull(ICadDocument document)
        {
            // A missing toolkit, or a refusal to take the document, is only logged; the command
            // continues either way.
            if (renderToolkit != null)
            {
                if (!renderToolkit.SetDocument(document))
                {
                    LoggingDocument.Instance.Log(LoggingLevel.Error, "error", "Error when setting the render toolkit document to null in OpenProjectCommand.");
                }
            }
            else
            {
                LoggingDocument.Instance.Log(LoggingLevel.Error, "error", "Error retrieving the render toolkit in OpenProjectCommand.");
            }
        }

        #endregion Helpers for testing

        /// <summary>
        /// Empty override, so CanExecute keeps the value set in the constructor.
        /// </summary>
        protected override void EvaluateCanExecute()
        {

        }
    }
}
