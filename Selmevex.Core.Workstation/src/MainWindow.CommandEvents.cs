/*
 * Runs the main window's side of command execution. Command-line import or export runs as a batch:
 * the command's args builder is swapped for a non-interactive one, dialog messages are buffered,
 * and the original builder is restored afterwards. Before and after each command, handlers pause
 * and resume assembly-tree updates and repaints, keep user-collapsed tree nodes, process exported
 * files and switch tab visibility. Opening an older project repairs its legacy hide views. Changed
 * preferences are pushed to the render view and controllers. Most window state is kept as named
 * variables in the command container, so handlers and commands share it through those names.
 */
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Implementation.CommonControls.Render;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Workstation.Controllers;
using Selmevex.Core.License;
using Selmevex.Core.Framework.Licensing;
using CefSharp;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Docking.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Workstation;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, ICoreWindowManager, ILicensedComponent, ILicenseEventHandler, CefSharp.IKeyboardHandler
    {
        /// <summary>
        /// Executes import or export commands in non-interactive mode based on
        /// commands specified through command line.
        /// </summary>
        private void ExecuteImportExportCommands(IEnumerable<CommandlineImportExport> importExports, bool isImport)
        {
            // The same name is used to fetch the command object here and to run it at the end of
            // each group. That is why the builder swapped on this instance is the one the executed
            // command uses.
            var cmdInstanceName = isImport ? "Trans_ImportFile" : "Trans_ExportFile";
            // The cast needs the registered command to implement
            // IImportExportCommandArgsBuilderUser. It runs before the try block, so a failure here
            // leaves the builder and batch flag untouched.
            var importExportCommandInstance = ((IImportExportCommandArgsBuilderUser)_appController.CommandContainer.GetCommandInstance(cmdInstanceName));
            // Kept so the finally block can put it back even if one of the imports or exports
            // throws.
            var originalCommandArgsBuilder = importExportCommandInstance.ImportExportCommandArgsBuilder;
            var nonInteractiveArgsBuilder = new NonInteractiveCommandArgsBuilder();

            // Counts command-line entries whose filename matched a format. It is incremented
            // before the command runs, so it does not record whether the command succeeded.
            var successfulTranslateCount = 0;
            try
            {
                // Set non-interactive command args builder
                importExportCommandInstance.ImportExportCommandArgsBuilder = nonInteractiveArgsBuilder;

                // This will buffer all message dialogs. At the end, we will show the buffered message.
                // The mechanism result in less dialogs to be shown to user to confirm.
                UserInputService.BufferMessages();

                // Set only for the duration of the loop; the finally block clears it on both
                // normal exit and exception.
                _IsBatchMode = true;
                // Pairs each entry with the format found from its filename and silently drops
                // entries with no format. The grouping key is the format Id plus the filename,
                // with a null filename for formats that support multiple files. Example: a.x and
                // b.x in multi-file format X, plus c.y and d.y in single-file format Y, give
                // groups {X,null}=[a,b], {Y,c}=[c] and {Y,d}=[d], so three commands run.
                foreach (var filesiInFormat in importExports
                    .Select(ie => new Tuple<CommandlineImportExport, ICadFileFormat>(ie, isImport ? FormatExtensions.FindImportFormat(ie.Filename) : FormatExtensions.FindExportFormat(ie.Filename)))
                    .Where(t => t.Item2 != null)
                    .GroupBy(tup => new { tup.Item2.Id, File = tup.Item2.SupportsMultipleFiles() ? null : tup.Item1.Filename })) // Group it so that if multiple file types are found, they get imported in successive order
                {
                    // Every group has at least one entry, so format is never null by the time its
                    // Id is read below.
                    ICadFileFormat format = null;
                    var filenames = new List<string>();
                    // Only the options of the last entry in a group survive. For a multi-file
                    // group, options given with earlier files are overwritten.
                    IEnumerable<KeyValuePair<string, string>> options = null;

                    foreach (var fileiInFormat in filesiInFormat)
                    {
                        format = fileiInFormat.Item2;
                        filenames.Add(fileiInFormat.Item1.Filename);
                        options = fileiInFormat.Item1.Options;
                        // Incremented once per file, so the multi-file group in the example above
                        // adds 2 to the count.
                        ++successfulTranslateCount;
                    }

                    // Fresh args are built for every group, so no option set for one group carries
                    // over into the next.
                    IImportExportCmdArgs commandArgs = isImport ? new ImportCmdArgs("ImportCmd") : new ExportCmdArgs("ExportCmd");
            
                    commandArgs.SpecifiedFormatId = format.Id;

                    // Formats that take several files get them in a single encoded filename; the
                    // rest are grouped per file, so each of their groups holds one file.
                    if (format.SupportsMultipleFiles())
                    {
                        // An identity projection; the filenames reach the encoder unchanged and in
                        // command-line order.
                        var encodedFiles = filenames.Select(filename => filename);
                        commandArgs.Filename = MultiFilenameHelpers.EncodeMultipleFilenames(encodedFiles.ToList());
                    }
                    else
                    {
                        // The key includes the filename here, so the group holds one file. If the
                        // same file is given twice, the group holds two equal names: only the
                        // first is used, but both were counted.
                        commandArgs.Filename = filenames[0];
                    }

                    // Set import/export options
                    if (isImport)
                    {
                        // Application-settings defaults are applied first so the command-line
                        // options applied below can override them. Reversing these two steps would
                        // discard the command-line values.
                        format.SetImportOptionsFromApplicationSettings(commandArgs, format.ImportPreferences);
                    }
                    else
                    {
                        format.SetExportOptionsFromApplicationSettings(commandArgs, format.ExportPreferences);
                    }

                    // Set any extra options specified through command line
                    UpdateOptionValue(commandArgs, options);

                    // Assign the args created through non-interactive builder
                    nonInteractiveArgsBuilder.Args = commandArgs;

                    // Runs synchronously within the loop, so groups are processed one after
                    // another in grouping order.
                    ExecuteCommandInstance(isImport ? "Trans_ImportFile" : "Trans_ExportFile");
                }
            }
            finally
            {
                // Reassign original builder
                importExportCommandInstance.ImportExportCommandArgsBuilder = originalCommandArgsBuilder;
                // Cleared before post-processing, so ProcessExportedFiles and the message flush
                // run outside batch mode.
                _IsBatchMode = false;
                // Exported files are processed once for the whole batch, and only if at least one
                // entry matched a format.
                if (successfulTranslateCount > 0)
                {
                    ProcessExportedFiles(true);
                }
                // Flushed last, so every message buffered during the batch and post-processing is
                // shown together.
                UserInputService.FlushMessageBuffer();
            }
        }

        /// <summary>
        /// Go through all the options requested from user through commandline, and update
        /// the default values that the importer/exporter has through the args created. 
        /// </summary>
        /// <param name="importExportOptions"></param>
        /// <param name="options"></param>
        private static void UpdateOptionValue(IArgsWithOptions importExportOptions, IEnumerable<KeyValuePair<string, string>> options)
        {
            foreach(var option in options)
            {
                // Only keys the importer or exporter already defines are updated; unknown
                // command-line keys are ignored without error.
                var currentValue = importExportOptions.GetOption(option.Key);
                if (currentValue != null)
                {
                    // The runtime type of the current default drives the string conversion. For
                    // example, a bool default makes the text "true" convert to a bool before it is
                    // stored.
                    importExportOptions.SetOption(option.Key, AttributeXmlHelpers.ConvertValueFromXml(currentValue.GetType(), option.Value, false, false));
                }
            }
        }

        /// <summary>
        /// Dispatches on the changed property name and forwards the new value to the component that
        /// uses it. Names not listed here are ignored.
        /// </summary>
        private void OnPreferencesChanged(object send, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case nameof(IGeneralApplicationPreferences.EnableMeshOptimizationCache):
                    CoreToolkitFactory.Instance.EnableMeshOptimizationCache = _preferences.EnableMeshOptimizationCache;
                    break;

                case nameof(IGeneralApplicationPreferences.AnnotationTextHeight):
                    // The preference is stored in thousandths, so 2500 becomes 2.5f. The float
                    // divisor keeps the fraction that integer division would lose.
                    _renderController.MvcView.AnnotationTextHeight = _preferences.AnnotationTextHeight / 1000f;
                    break;

                case nameof(IGeneralApplicationPreferences.SceneBackgroundGradientTopColor):
                    RenderView.SetBackgroundGradientTopColor(_preferences.SceneBackgroundGradientTopColor);
                    break;

                case nameof(IGeneralApplicationPreferences.SceneBackgroundGradientBottomColor):
                    RenderView.SetBackgroundGradientBottomColor(_preferences.SceneBackgroundGradientBottomColor);
                    break;

                case nameof(IGeneralApplicationPreferences.SceneSelectionColor):
                    RenderView.SetSelectionColor(_preferences.SceneSelectionColor);
                    break;

                case nameof(IGeneralApplicationPreferences.HotkeyOpacity):
                    RenderView.HotkeyOpacity = _preferences.HotkeyOpacity;
                    break;

                case nameof(IGeneralApplicationPreferences.QueryHighlightColor):
                    var queryHighlightColor = _preferences.QueryHighlightColor;
                    RenderView.SetQueryColor(queryHighlightColor);
                    AssemblyTreeControl.SetHighlightColor(queryHighlightColor);
                    // Color.FromRgb uses full opacity, so the tree-view highlight is opaque
                    // whatever alpha the preference carries.
                    this.ViewModel.DocumentStructureViewModel.HighlightColor =
                        Color.FromRgb(queryHighlightColor.R, queryHighlightColor.G, queryHighlightColor.B);
                    break;

                case nameof(IGeneralApplicationPreferences.SceneAssociationColor):
                    RenderView.SetAssociationColor(_preferences.SceneAssociationColor);
                    break;

                case nameof(IGeneralApplicationPreferences.SceneCrossSectionCapColor):
                    RenderView.SetCrossSectionCapColor(_preferences.SceneCrossSectionCapColor);
                    break;

                case nameof(IGeneralApplicationPreferences.MouseWheelZoomInDirection):
                    RenderView.MouseWheelZoomInDirection = _preferences.MouseWheelZoomInDirection;
                    break;

                case nameof(IGeneralApplicationPreferences.AutoRefreshExports):
                    _workspaceController.AutoRefreshExports = _preferences.AutoRefreshExports;
                    break;

                case nameof(IGeneralApplicationPreferences.PlacementWidgetSize):
                    // The enum is turned into an integer size first; see GetSizeInt below.
                    RenderView.SetPlacementWidgetSize(GetSizeInt(_preferences.PlacementWidgetSize));
                    break;

                case nameof(IGeneralApplicationPreferences.XAxisLabel):
                    // The second argument is the axis index: 0 for X, 1 for Y, 2 for Z.
                    RenderView.SetAxisLabel(_preferences.XAxisLabel, 0);
                    break;

                case nameof(IGeneralApplicationPreferences.YAxisLabel):
                    RenderView.SetAxisLabel(_preferences.YAxisLabel, 1);
                    break;

                case nameof(IGeneralApplicationPreferences.ZAxisLabel):
                    RenderView.SetAxisLabel(_preferences.ZAxisLabel, 2);
                    break;
            }
        }

        /// <summary>
        /// Maps each enum member to the number in its name, for example Size_70 to 70. Any value
        /// not listed falls back to 100, the same as Size_100.
        /// </summary>
        private int GetSizeInt(PlacementWidgetScreenSize size)
        {
            switch (size)
            {
                case PlacementWidgetScreenSize.Size_50:
                    return 50;
                case PlacementWidgetScreenSize.Size_60:
                    return 60;
                case PlacementWidgetScreenSize.Size_70:
                    return 70;
                case PlacementWidgetScreenSize.Size_80:
                    return 80;
                case PlacementWidgetScreenSize.Size_90:
                    return 90;
                case PlacementWidgetScreenSize.Size_100:
                    return 100;
                case PlacementWidgetScreenSize.Size_110:
                    return 110;
                case PlacementWidgetScreenSize.Size_120:
                    return 120;
                case PlacementWidgetScreenSize.Size_130:
                    return 130;
                case PlacementWidgetScreenSize.Size_140:
                    return 140;
                case PlacementWidgetScreenSize.Size_150:
                    return 150;
                default:
                    return 100;
            }
        }

        /// <summary>
        /// Read through AppController on every access and can be null; OnCommandExecutes checks for
        /// that.
        /// </summary>
        private ICadScriptDocument CurrentCadScriptDocument => AppController.CadScriptDocument;

        private ICadProduct CurrentCadProduct => AppController.CadProduct;

        /// <summary>
        /// Callback when a variable is updated.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event info corresponding to the update.</param>
        private void OnVariabledSet(object sender, VariableSetEventArgs e)
        {
            // Only these two variable names trigger work; every other variable update is ignored
            // here.
            switch (e.VariableName)
            {
                case "IsProjectSaved":
                    UpdateTitle();
                    break;
                case "Recipe":
                    _renderController.Update();
                    break;
            }
        }

        /// <summary>
        /// Handler for before scene operation event.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Information about the command.</param>
        private void OnBeforeSceneOperation(object sender, EventArgs e)
        {
            // Exported files are processed and the scene redrawn before the operation. The project
            // is then marked unsaved, which the VariableSet handler turns into a title refresh.
            ProcessExportedFiles(true);
            RenderView.RedrawScene();

            IsProjectSaved = false;
        }

        /// <summary>
        /// Handler for before event to detect command being executed
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">The extra event arguments</param>
        private void OnBeforeCommandExecutes(object sender, CommandExecuteEventArgs e)
        {
            // Uses the same predicate as OnCommandExecutes, so every pause here is matched by a
            // resume there once the after-event fires.
            if (ShouldPauseUpdates(e.CommandInstanceName))
            {
                // Optimize for transform commands
                AssemblyTreeControl.PauseUpdates();
            }
            // Matched by ResumeRepaint after the command, which is also gated on
            // BackgroundExecution.
            if (e.BackgroundExecution)
            {
                RenderView.SuppressRepaint();
            }
        }

        /// <summary>
        /// Handler for command after event to commit import/export changes and update views.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The extra event arguments.</param>
        private void OnCommandExecutes(object sender, CommandExecuteEventArgs e)
        {
            UpdateTitle();

            // These commands rebuild or restructure the tree. For them the collapsed state is
            // saved, the tree expanded, and the collapsed nodes restored.
            var resetCollection = e.CommandInstanceName == "Trans_RefreshAll"
                || e.CommandInstanceName == "Trans_RefreshImport"
                || e.CommandInstanceName == "Trans_ImportFile"
                || e.CommandInstanceName == "Trans_AddCharmCmd"
                || e.CommandInstanceName == "Trans_Inspector_ApplyReorganizeAction"
                || e.CommandInstanceName == "Trans_Context_DeepCopyInPlace"
                || e.CommandInstanceName == "Trans_DragAndDrop_Reorganize"
                || e.CommandInstanceName == "Trans_ClearReorganizeAction"
                || e.CommandInstanceName == "Trans_OpenProject";

            if (resetCollection)
            {
                // The collapsed state must be captured before updates resume. Resuming first would
                // let the rebuilt tree replace the state that is to be kept.
                AssemblyTree.PreserveCollapsedNodeState();
            }

            if (ShouldPauseUpdates(e.CommandInstanceName))
            {
                AssemblyTreeControl.ResumeUpdates();
            }

            if (resetCollection)
            {
                // Expanding everything can be turned off by setting SELMEVEX_EXPAND_TREE to "off";
                // the collapsed nodes are restored either way.
                if (Environment.GetEnvironmentVariable("SELMEVEX_EXPAND_TREE") != "off")
                {
                    AssemblyTree.ExpandAll();
                }

                AssemblyTree.RestoreCollapsedNodes();
            }

            switch (e.CommandInstanceName)
            {
                case ("Trans_OpenProject"):
                    {
                        if (AppController.CadScriptDocument.OriginalVersion == null || AppController.CadScriptDocument.OriginalVersion < new Version(4,1,0,9999))
                        {
                            FixInvalidPreTransformedViewIds();
                        }

                        // The cast needs the variable to hold a ViewSelection. When no view is
                        // selected, the camera fits the whole scene.
                        var currentViewId = ((ViewSelection)AppController.CommandContainer.GetVariable("ViewSelection")).ViewId;
                        if (currentViewId == ViewId.InvalidId)
                        {
                            RenderView.ZoomToSceneExtents();
                        }

                        ProcessExportedFiles(true);
                        break;
                    }
                case ("Trans_AddCharmCmd"):
                case ("Trans_UpdateQuery"):
                case ("Trans_DeleteQuery"):
                case ("Trans_NewProject"):
                case ("Trans_RefreshAll"):
                case ("Trans_ImportFile"):
                case ("Trans_RefreshImport"):
                case ("Trans_RefreshExport"):
                case ("Trans_ReorderQueries"):
                    // Commands that change imported content or queries pass true. The export, view
                    // and attribute group below passes false.
                    ProcessExportedFiles(true);
                    break;
                case ("Trans_ExportFile"):
                case ("Trans_UpdateView"):
                case ("Trans_RemoveSelectedDataConnector"):
                case ("Trans_ShowAttributeEditor"):
                case ("Trans_AddUpdateAttributes"):
                    ProcessExportedFiles(false);
                    break;
                case ("Trans_Inspector_ApplyReorganizeAction"):
                case ("Trans_Context_DeepCopyInPlace"):
                case ("Trans_DragAndDrop_Reorganize"):
                case ("Trans_ClearReorganizeAction"):
                    // Restructuring commands refresh the tree filter and renderer instead of
                    // processing exported files.
                    AssemblyTree.RefreshTreeFilter();
                    _renderController.Update();
                    break;
                case ("Trans_ShowTableViewer"):
                case ("Trans_ShowDocumentViewer"):
                    // The table and document viewers hide the simplify, process and reorganize
                    // tabs, and hide the 3D view without collapsing it. Trans_Show3D below makes
                    // them visible again.
                    ViewModel.SimplifyTabVisibility = Visibility.Collapsed;
                    ViewModel.ProcessTabVisibility = Visibility.Collapsed;
                    ViewModel.ReorganizeTabVisibility = Visibility.Collapsed;
                    ViewModel.ThreeDVisibility = Visibility.Hidden;
                    _findController.ResetQueryStatements();

                    // If the inspector is showing a command whose tab was just hidden, it switches
                    // to the query command.
                    if (InspectorView.ActiveCommandName == "TessellateCmd"
                        || InspectorView.ActiveCommandName == "ProcessPlanningCmd"
                        || InspectorView.ActiveCommandName == "RestructureProductCmd")
                    {
                        InspectorView.ActiveCommandName = "QueryCmd";
                    }

                    break;
                case ("Trans_Show3D"):
                    ViewModel.SimplifyTabVisibility = Visibility.Visible;
                    ViewModel.ProcessTabVisibility = Visibility.Visible;
                    ViewModel.ReorganizeTabVisibility = Visibility.Visible;
                    ViewModel.ThreeDVisibility = Visibility.Visible;
                    _findController.ResetQueryStatements();
                    break;
            }
            // The scene is redrawn after every command, before repainting resumes for background
            // commands.
            RenderView.RedrawScene();
            if (e.BackgroundExecution)
            {
                RenderView.ResumeRepaint();
            }

            var cadProduct = CurrentCadProduct;
            var cadScriptDocument = CurrentCadScriptDocument;

            if (cadProduct == null || cadScriptDocument == null)
            {
                InspectorView.IsInspectionPlanningTabVisible = false;
            }
            else
            {
                // Any() is needed because All() is true on an empty list. With no imports the tab
                // stays hidden, and otherwise every import must be a non-text format and the
                // feature must be enabled.
                InspectorView.IsInspectionPlanningTabVisible = cadScriptDocument.Imports.Any() &&
                                                               cadScriptDocument.Imports.All(commandArgs => commandArgs.SpecifiedFormatId != KnownFormatIds.TEXT)
                                                               && CoreToolkitFactory.Instance.IsQipEnabled;
            }
        }

        // When FixInvalidPreTransformedViewIds is called then the view-id will be updated while the names are kept from the script so the new view-id's must be collected
        // Other parts of the code expects that the name-less legacy hide views will have a name in the script.
        private void FixInvalidPreTransformedViewIds()
        {
            // Returns without changes when there is no script document or no root assembly to
            // recapture views against.
            var cadScriptDocument = AppController.CadScriptDocument;
            var cadProduct = AppController.CadProduct;

            if (cadScriptDocument == null || cadProduct?.RootAssembly == null)
            {
                return;
            }

            var viewFactory = new ViewFactory();

            var viewSelection = (ViewSelection)AppController.CommandContainer.GetVariable("ViewSelection");
            ViewId defaultViewId = ViewId.InvalidId;

            bool animationUpdated = false;
            bool viewUpdated = false;

            // the id is not stored, but we need it to regenerate the animation's frame list.
            foreach (var animationSeq in cadScriptDocument.Animations)
            {
                foreach (var frame in animationSeq.Frames)
                {
                    // Null frames are skipped. The frame's view is selected before recapture so
                    // the view information is taken in that frame's state.
                    if (frame != null && frame.ContainedView.IsLegacyHideView)
                    {
                        viewSelection.SetSelectedAnimationFrame(animationSeq.Id, frame.ContainedView.ViewId);
                        AddViewInformation(viewFactory, frame.ContainedView, AppController.CadDocument, frame.UseThisCamera, cadScriptDocument);
                        animationUpdated = true;
                    }
                }

                // Incremented for every sequence, whether or not any of its frames were
                // recaptured.
                animationSeq.IncrementUpdateCounter();
            }

            foreach (var namedView in cadScriptDocument.Views)
            {
                if (namedView.IsLegacyHideView)
                {
                    // The loop leaves the selection on the last legacy view, so the default view's
                    // id is kept and reselected at the end.
                    if (namedView.IsDefault)
                    {
                        defaultViewId = namedView.ViewId;
                    }

                    viewSelection.ViewId = namedView.ViewId;
                    // Named views always recapture with their own camera, whereas animation frames
                    // pass the frame's UseThisCamera flag.
                    AddViewInformation(viewFactory, namedView, AppController.CadDocument, true, cadScriptDocument);
                    viewUpdated = true;
                }
            }

            if (animationUpdated)
            {
                // Only the script commands of the changed type are regenerated, and only when
                // something of that type was recaptured.
                cadScriptDocument.RegenerateScript(ECadCommandType.AnimationCommand, ECadCommandType.AnimationCommand, new ProgressTracker());
            }

            if (viewUpdated)
            {
                cadScriptDocument.RegenerateScript(ECadCommandType.ViewCommand, ECadCommandType.ViewCommand, new ProgressTracker());
            }

            // Reselects the default only if one was found among the repaired views and the
            // selection moved away from it.
            if ((animationUpdated || viewUpdated) && defaultViewId != ViewId.InvalidId && viewSelection.ViewId != defaultViewId)
            {
                viewSelection.ViewId = defaultViewId;
            }
        }

        /// <summary>
        /// Wraps ViewFactory.AddViewInformation. A view that targets entities under a collapsed
        /// assembly is logged and skipped, so the remaining views are still repaired; other
        /// exceptions propagate.
        /// </summary>
        private void AddViewInformation(ViewFactory viewFactory, INamedView view, ICadDocument cadProduct, bool useThisCamera, ICadScriptDocument cadScriptDocument)
        {
            try
            {
                viewFactory.AddViewInformation(view, RenderView, TreeObjectProvider, cadProduct, useThisCamera, true, Selection, true, true, true, false, cadScriptDocument);
            }
            catch (CannotTargetEntitiesUnderCollapsedAssemblyException ex)
            {
                string logString = $"Cannot recapture view {view.PublishedName}:  {ex.Message}";
                LoggingDocument.LogError(logString);

                // write it also to console output if there was any started.
                Console.WriteLine(logString);
            }
        }

        /// <summary>
        /// A subset of the tree-reset commands whose tree updates are paused for the duration of
        /// the command.
        /// </summary>
        private static bool ShouldPauseUpdates(string commandName)
        {
            return commandName == "Trans_RefreshAll"
                || commandName == "Trans_RefreshImport"
                || commandName == "Trans_ImportFile"
                || commandName == "Trans_OpenProject";
        }

        private void RegisterEventHandlers()
        {
            // The cast needs the registered service to be CadTransformerUserInputService, since
            // the behaviours set below exist on that type.
            var userInputService = (CadTransformerUserInputService)UserInputService;

            userInputService.AskWhetherToSaveTheProjectOrCancelTheActionBehavior = AskWhetherToSaveTheProjectOrCancelTheAction;

            // Long-running work given to the service runs inside a progress window.
            userInputService.ShowProgressAndWaitForCompletionBehavior = (workDelegate) =>
            {
                createProgressWindow(workDelegate);
            };
        }

        public ISelmevexTreeControl AssemblyTree
        {
            get => (ISelmevexTreeControl) AppController.CommandContainer.GetVariable("AssemblyTree");
            // The tree is stored under two variable names, so code reading either name gets the
            // same control.
            private set
            {
                AppController.CommandContainer.SetVariable("AssemblyTree", value);
                AppController.CommandContainer.SetVariable("AssemblyTreeObsolete", value);
            }
        }

        /// <summary>
        /// Handler for when drag and drop in the assembly tree occurs.
        /// </summary>
        /// <param name="sender">The sender of the drag and drop event.</param>
        /// <param name="e">The event arguments containing the target node id.</param>
        private void onDragOver(object sender, SelmevexTreeDragDropEventArgs e)
        {
            // Determine what type of restructure it is
            if (e.IsDeepCopy)
            {
                // DeepCopy is checked first, so it wins when both the deep-copy and copy flags are
                // set. Move is chosen only when neither flag is set.
                AssemblyTreeDragDropSettings.RestructureType = RestructureType.DeepCopy;
            }
            else if (e.IsCopy)
            {
                AssemblyTreeDragDropSettings.RestructureType = RestructureType.Copy;
            }
            else
            {
                AssemblyTreeDragDropSettings.RestructureType = RestructureType.Move;
            }

            // The target is stored in the command container, where the drag-and-drop command reads
            // it. The drop is allowed only when that command can run with these settings.
            TargetLocation = e.TargetId;
            e.AllowDrop = AssemblyTreeDragDropCommand.CanExecute;
        }

        /// <summary>
        /// The target location where the tree was dropped. 
        /// </summary>
        /// <value>The ID of the target parent node.</value>
        public int TargetLocation
        {
            get => (int) AppController.CommandContainer.GetVariable("TargetLocation");
            set { AppController.CommandContainer.SetVariable("TargetLocation", value); }
        }

        private void onDragDrop(object sender, EventArgs e)
        {
            // Runs with the restructure type and target location set during the last drag-over.
            AppController.CommandContainer.ExecuteCommand(AssemblyTreeDragDropCommand, null);
        }

        private IScriptDocument CommandContainer => _appController.CommandContainer;

        private void onWindowPanel_Closed(object sender, DockItemClosedEventArgs e)
        {
            // Stays empty for a panel not listed below, and the closed event is then raised with
            // an empty name.
            string panelName = "";
            LayoutPanel panel = e.Item as LayoutPanel;
            // Closed items that are not layout panels raise no event.
            if (panel == null)
            {
                return;
            }

            if (panel == ProductStructurePanel)
            {
                panelName = "ProductStructure";
            }
            else if (panel == DocumentStructurePanel)
            {
                panelName = "DocumentStructure";
            }
            else if (panel == TransformationInspectorPanel)
            {
                panelName = "TransformationInspector";
            }
            else if (panel == DeploymentSettingsPanel)
            {
                panelName = "Workspace";
            }
            else if (panel == FindDockPanel)
            {
                panelName = "Find";
            }
            else if (panel == ViewPanel)
            {
                panelName = "Views";
            }
            else if (panel == AnnotationPanel)
            {
                panelName = "AnnotationSettings";
            }
            else if (panel == QueryPanel)
            {
                panelName = "Queries";
            }
            else if (panel == ViewQueryPanel)
            {
                panelName = "ViewQueries";
            }
            else if (panel == ThreeDPanel)
            {
                panelName = "ThreeD";
            }
            else if (panel == DocumentPanel)
            {
                panelName = "DocumentViewer";
            }
            else if (panel == TablePanel)
            {
                panelName = "TableViewer";
            }

            RaiseWindowItemClosedEvent(panelName);
        }

        private void RaiseWindowItemClosedEvent(string name)
        {
            // With no subscribers nothing is raised.
            _windowChange?.Invoke(this, new CoreWindowEventArgs(name));
        }

        private void UpdateTitle(object sender, EventArgs e)
        {
            // Refreshes the image info of the tree and query controls for the currently selected
            // CAD command.
            ECadCommandType commandEnumName = CadCommandNames.GetCommandEnumFromStringName(SelectedCadCommandName);
            AssemblyTreeControl.UpdateImageInfo(commandEnumName);
            _queryController.UpdateImageInfo(commandEnumName);
        }

        private ICoreWindowManager WindowManager
        {
            // Write-only; others read the window manager from the command container.
            set => AppController.CommandContainer.SetVariable("WindowManager", value);
        }

        public TreeObjectProvider TreeObjectProvider
        {
            get => (TreeObjectProvider) AppController.CommandContainer.GetVariable("TreeObjectProvider");
            private set { AppController.CommandContainer.SetVariable("TreeObjectProvider", value); }
        }

        public bool IsProjectSaved
        {
            get { return (bool) AppController.CommandContainer.GetVariable("IsProjectSaved"); }
            // OnVariabledSet refreshes the title when a variable with this name is set.
            set { AppController.CommandContainer.SetVariable("IsProjectSaved", value); }
        }

        private string SelectedCadCommandName => (string) AppController.CommandContainer.GetVariable("SelectedCadCommandName");

        public string CurrentProjectFileName
        {
            get { return (string) AppController.CommandContainer.GetVariable("CurrentProjectFileName"); }
            private set { AppController.CommandContainer.SetVariable("CurrentProjectFileName", value); }
        }

        public AppController AppController => _appController;

        /// <summary>
        /// Stored in the command container, so replacing it here changes the service every holder
        /// of the container gets.
        /// </summary>
        public IUserInputService UserInputService {
            get => (IUserInputService)AppController.CommandContainer.GetVariable("UserInputService");
            set => AppController.CommandContainer.SetVariable("UserInputService", value);
        }
    }
}
