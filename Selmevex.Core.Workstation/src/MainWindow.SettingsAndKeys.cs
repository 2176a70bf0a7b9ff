/*
 * Handles the main window's application-level chores: launching the external license manager,
 * showing the preferences dialog, registering commands, handling command-line files, starting the
 * renderer, and saving or restoring window, layout, view and folder preferences. Closing the
 * window saves everything into the shared `_preferences` object. Restoring reads from that same
 * object and pushes the values into the render view, the assembly tree and the command container.
 * Key presses from the WPF window and from the embedded Chromium browser are each turned into one
 * WinForms `Keys` value and passed to `PerformKeyAction` or `_keyHandler`. Docked panels are
 * shown, hidden, focused and queried through string names that `FindPanel` maps to layout panels.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using CefSharp;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Docking.Base;
using Selmevex.Core.License;
using Selmevex.Core.Workstation.Controllers;
using Selmevex.Core.Workstation.LegacyCommands;
using Cursors = System.Windows.Input.Cursors;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Keyboard = System.Windows.Input.Keyboard;
using KeyInterop = System.Windows.Input.KeyInterop;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using MenuItem = System.Windows.Controls.MenuItem;

#endregion

namespace Selmevex.Core.Workstation
{

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : ICoreWindowManager
{
    public IReorganizeSettings AssemblyTreeDragDropSettings { get; private set; }

    public ICommand AssemblyTreeDragDropCommand { get; private set; }

    /// <summary>
    /// Runs LicenseManagementApp.exe from the application root with "/workstation", a
    /// "/centerwindow=x,y" argument and an optional "/about" or "/autoquit" flag. It then waits for
    /// that process to exit, so the caller does not return until the license manager closes. Any
    /// failure is written to the log and is not passed to the caller.
    /// </summary>
    private void OnLicenseManagement( LaunchLicenseManagementOptions option)
    {
        try
        {
            List<string> commandLineItems = new List<string>()
            {
                "/workstation",
            };

            // The centre is the window's screen position plus half its size. For example, Left
            // 100, Width 800, Top 50 and Height 600 give "/centerwindow=500,350".
            double xCenterOfWindow = this.Left + this.Width / 2.0;
            double yCenterOfWindow = this.Top + this.Height / 2.0;
            commandLineItems.Add(string.Format("/centerwindow={0},{1}", xCenterOfWindow, yCenterOfWindow));

            if (option == LaunchLicenseManagementOptions.About)
            {
                commandLineItems.Add("/about");
            }
            else if (option == LaunchLicenseManagementOptions.AutoQuit)
            {
                commandLineItems.Add("/autoquit");
            }

            string launchArguments = string.Join(" ", commandLineItems.ToArray());
            string amsProcess = Path.Combine(CoreFileUtility.GetRootPath(), "LicenseManagementApp.exe");
            // Process.Start returns null when no new process was started. That case is logged
            // below instead of being waited on.
            var licensingProcess = Process.Start(amsProcess, launchArguments);

            if (licensingProcess != null)
            {
                licensingProcess.WaitForExit();
            }
            else
            {
                LoggingDocument.Instance.Log(LoggingLevel.Error, "info", "Failed to launch LicenseManagementApp.exe");
            }
        }
        catch (Exception ex)
        {
            // Covers failures in resolving the root path and in starting or waiting on the
            // process. Only the exception message is kept.
            LoggingDocument.Instance.Log(LoggingLevel.Error, "info", ex.Message);
        }
    }

    /// <summary>
    /// The workstation's own preferences are listed first, followed by whatever items the toolkit
    /// factory supplies. After the modal dialog closes, every item that has a preferences object is
    /// either saved or reloaded, depending on whether OK was pressed.
    /// </summary>
    private void OnPreferenceCommand()
    {
        var preferenceItems = new List<PreferencesItem>
        {
            new PreferencesItem("Core Workstation", "Application", _preferences),
        };

        preferenceItems.AddRange(CoreToolkitFactory.Instance.GetPreferenceItems());

        var preferencesDialog = new PreferencesDialog() { PreferenceItems = preferenceItems, };
        preferencesDialog.ShowDialog();

        // Save changed settings 
        foreach (var tuple in preferenceItems)
        {
            // Items without a preferences object are skipped, since there is nothing to save or
            // reload for them.
            if (tuple.Preferences != null)
            {
                if (preferencesDialog.OkClicked)
                {
                    tuple.Preferences.Save();
                }
                else
                {
                    // Reloading on cancel discards any edits the dialog made to the in-memory
                    // preferences, so they do not leak into later saves.
                    tuple.Preferences.Reload();
                }
            }
        }
    }

    /// <summary>
    /// Routes clicks on the bar check item through the command container rather than calling the
    /// command directly. The local SetBinding gives the item a fresh DumbCommand, both after every
    /// execution and whenever `cmd` raises PropertyChanged.
    /// </summary>
    private void SyncBarCheckItemCheckState(ICommand cmd, BarCheckItem checkItem)
    {
        void SetBinding(object sender, PropertyChangedEventArgs e)
        {
            // Each wrapper runs the command and then calls SetBinding again, so the item never
            // keeps the same wrapper instance across an execution.
            checkItem.Command = new DumbCommand(() =>
            {
                CommandContainer.ExecuteCommand(cmd);
                SetBinding(null, null);
            });
        }

        cmd.PropertyChanged += SetBinding;

        checkItem.Command = new DumbCommand(() =>
        {
            CommandContainer.ExecuteCommand(cmd);
            SetBinding(null, null);
        });

        SetBinding(null, null);
    }

    /// <summary>
    /// Variant of the method above for two commands. SetBinding always installs a wrapper that
    /// executes `linkedCmd`, and it is re-run on each PropertyChanged from `linkedCmd` and after
    /// each execution.
    /// </summary>
    private void SyncBarCheckItemCheckState(ICommand mainCmd, ICommand linkedCmd, BarCheckItem checkItem)
    {
        void SetBinding(object sender, PropertyChangedEventArgs e)
        {
            checkItem.Command = new DumbCommand(() =>
            {
                CommandContainer.ExecuteCommand(linkedCmd);
                SetBinding(null, null);
            });
        }

        linkedCmd.PropertyChanged += SetBinding;

        checkItem.Command = new DumbCommand(() =>
        {
            CommandContainer.ExecuteCommand(mainCmd);
            SetBinding(null, null);
        });

        SetBinding(null, null);
    }

    /// <summary>
    /// Registers the attribute-related commands in the command container. The show-attribute-editor
    /// instance is wrapped with the window's Dispatcher for the menu item. Two container variables
    /// are reset before the remove and add/update commands are added.
    /// </summary>
    private void InitialiseCommands()
    {
        var openProjectCmdInstance = CommandContainer.AddCommand("Trans_ShowAttributeEditor", new ShowAttributeEditorCommand());
        showAttributeEditorMenuItem.Command = new CoreCommandWrapper(CommandContainer, openProjectCmdInstance, Dispatcher);

        // Set/override existing variables
        _appController.SetVariableInCommandContainer<IAddAttributesCmdArgs>("UserInterfaceAttributeSettings", null);
        _appController.SetVariableInCommandContainer("SelectedDeploymentSettingsActionId", -1);

        CommandContainer.AddCommand("Trans_RemoveSelectedDataConnector", new RemoveAttributesCommand());

        CommandContainer.AddCommand("Trans_AddUpdateAttributes", new AddUpdateAttributesInRecipeCommand());
    }

    /// <summary>
    /// Stores a new ReorganizeSettings with the given restructure type under
    /// `reorganizeSettingsVariableName`. It registers an ApplyReorganizeActionCommand under
    /// `commandName` and redirects three of the command's inputs to container variables. It returns
    /// the settings together with the command. `commandBinder` is used only when `bindableMenuItem`
    /// is not null.
    /// </summary>
    private CommandSettingsTuple AddReorganizeCommand(RestructureType restructureType,
                                                      string reorganizeSettingsVariableName,
                                                      BindableToolstripMenuItem bindableMenuItem,
                                                      string commandName,
                                                      CommandBinderWpf commandBinder)
    {
        ReorganizeSettings reorganizeSettings = new ReorganizeSettings() { RestructureType = restructureType, };
        CommandContainer.SetVariable(reorganizeSettingsVariableName, reorganizeSettings);
        ICommand command = CommandContainer.AddCommand(
            commandName,
            new ApplyReorganizeActionCommand(new ReorganizeToolViewModel()));

        // Toolbar commands bound to a windows toolstrip menu
        CommandContainer.OverrideBinding(command, "InspectorReorganizeSettings", reorganizeSettingsVariableName);
        CommandContainer.OverrideBinding(command, "UIDeleteSettings", "NoDeleteSettings");
        CommandContainer.OverrideBinding(command, "SetInitialPosition", "Null");

        // Only the variable named "CreateAssemblySettings" gets the extra "CreateAssembly"
        // binding. Every other name leaves that input unbound here.
        if (reorganizeSettingsVariableName == "CreateAssemblySettings")
        {
            CommandContainer.OverrideBinding(command, "CreateAssembly", "True");
        }

        if (bindableMenuItem != null)
        {
            commandBinder.BindCommandToMenuItemWithoutTextBinding(command, bindableMenuItem);
        }

        return new CommandSettingsTuple(reorganizeSettings, command);
    }

    /// <summary>
    /// Reads the process command line and returns its AutoExit flag whether or not anything was
    /// opened. A project file (.cpx, .cax or .cgx) is opened through "Trans_OpenProject". An
    /// importable file (.prc, .sldasm or .sldprt) runs the command line's import list. Exports run
    /// only when a file to open was given.
    /// </summary>
    private bool HandleAddtionalCommandLineArgs()
    {
        var applicationCommandLine = new ApplicationCommandLine();
        if (applicationCommandLine.FileToOpen != null)
        {
            if (IsProjectFile(applicationCommandLine.FileToOpen))
            {
                ((CadTransformerUserInputService)UserInputService).ProjectFileToOpenFromCommandline = applicationCommandLine.FileToOpen;
                this.ExecuteCommandInstance("Trans_OpenProject");
            }
            else if (IsImportableStructureFile(applicationCommandLine.FileToOpen))
            {
                ExecuteImportExportCommands(applicationCommandLine.Imports, true);
            }

            // This is reached even when the file matched neither check. For example, "data.step"
            // with exports still runs the exports.
            if (applicationCommandLine.Exports.Count > 0)
            {
                ExecuteImportExportCommands(applicationCommandLine.Exports, false);
            }
        }

        return applicationCommandLine.AutoExit;
    }

    /// <summary>
    /// Extensions are compared case-insensitively, so "Part.PRC" and "Model.SLDASM" both count as
    /// importable.
    /// </summary>
    private static bool IsImportableStructureFile(string fileToOpen)
    {
        return fileToOpen.EndsWith(".prc", StringComparison.InvariantCultureIgnoreCase)
               || IsSolidWorksFile(fileToOpen);
    }

    private static bool IsSolidWorksFile(string fileToOpen)
    {
        return fileToOpen.EndsWith(".sldasm", StringComparison.InvariantCultureIgnoreCase)
               || fileToOpen.EndsWith(".sldprt", StringComparison.InvariantCultureIgnoreCase);
    }

    private static bool IsProjectFile(string fileToOpen)
    {
        return fileToOpen.EndsWith(".cpx", StringComparison.OrdinalIgnoreCase)
               || fileToOpen.EndsWith(".cax", StringComparison.OrdinalIgnoreCase)
               || fileToOpen.EndsWith(".cgx", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ignored once HandleClosingEvent has set `_isShuttingDown`. Otherwise it shows the two
    /// kinematics items only when QIP is enabled, closes the Find panel, and runs "Trans_Show3D" if
    /// that command can currently execute.
    /// </summary>
    private void HandleIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_isShuttingDown)
        {
            return;
        }

        peForwardKinematics.IsVisible = CoreToolkitFactory.Instance.IsQipEnabled;
        peInverseKinematics.IsVisible = CoreToolkitFactory.Instance.IsQipEnabled;
        HideWindow("Find");
        if (CommandContainer.GetCommandInstance("Trans_Show3D").CanExecute)
        {
            CommandContainer.ExecuteCommand("Trans_Show3D", null);
        }
    }

    /// <summary>
    /// Returns true only when the render view initialises with the app controller's render toolkit
    /// and the tree object provider. The selection and render-view event handlers are attached only
    /// in that case, so after a failure none of them fire. The failure itself is logged as critical
    /// and reported in a modal message box.
    /// </summary>
    private bool CoreApplicationInitialization()
    {
        bool renderInitilized = false;

        if (RenderView.Initialize(_appController.RenderTK, TreeObjectProvider))
        {
            Selection.SelectionChanged += onSelectionChanged;
            RenderView.SetSelectionObject(this.Selection);
            RenderView.EntityVisibilityChanged += HandleEntityVisibilityChanged;
            RenderView.AddedAnnotation += HandleAddedAnnotation;
            RenderView.AddedOverlayTextBox += HandleAddedOverlayTextBox;

            renderInitilized = true;
        }
        else
        {
            LoggingDocument.Instance.Log(LoggingLevel.Critical, "fatal", "Could not create or initialize render target.");
            System.Windows.MessageBox.Show(
                "Could not initialize the render subsystem. Typically this is caused by trying to use Core Workstation via Remote Desktop, or simply not having the latest NVidia graphics drivers installed. You can download the latest graphics drivers from nvidia.com.",
                "Transformer",
                MessageBoxButton.OK,
                MessageBoxImage.Hand);
        }

        return renderInitilized;
    }

    /// <summary>
    /// Tree updates are paused while the visibility of the affected entity ids is applied, then
    /// resumed.
    /// </summary>
    private void HandleEntityVisibilityChanged(object sender, EntityVisibilityChangedEventArgs e)
    {
        TreeObjectProvider.PauseTreeUpdates();
        TreeObjectProvider.UpdateVisibility(e.AffectedIds);

        // The filter is re-run only when hidden items are excluded, because only that filter
        // changes which rows appear when visibility changes.
        if (AssemblyTree.TreeVisibilityFilter == SimpleTreeFilters.ExcludeHidden)
        {
            this.AssemblyTree.RefreshTreeFilter();
        }

        TreeObjectProvider.ResumeTreeUpdates();
    }

    private void InternalShutDown()
    {
        AppController?.Shutdown(RenderView);
    }

    /// <summary>
    /// Returns false only when the user cancels. "Yes" runs the save command. If the project is
    /// still unsaved afterwards, the answer is turned into Cancel so the close is stopped. "No"
    /// returns true without saving.
    /// </summary>
    private bool OnApplicationClosing()
    {
        ConfirmationResponse response = UserInputService.AskWhetherToSaveTheProjectOrCancelTheAction();
        if (response == ConfirmationResponse.Yes)
        {
            CommandContainer.ExecuteCommand(_saveProjectCommand, null);
            if (!IsProjectSaved)
            {
                response = ConfirmationResponse.Cancel;
            }
        }

        return response != ConfirmationResponse.Cancel;
    }

    /// <summary>
    /// Skipped entirely while a command set is executing. Otherwise repainting is suspended while
    /// the views, inspector, render and annotation controllers update, and resumed once at the end.
    /// </summary>
    internal void UpdateData(bool updateAssemblyTree)
    {
        if (_commandSetBeingExecuted)
        {
            return;
        }

        RenderView.SuppressRepaint();
        if (updateAssemblyTree)
        {
            // The tree is rebuilt only when the caller asks for it and a product with a root
            // assembly is loaded.
            if (_appController.CadProduct?.RootAssembly != null)
            {
                UpdateTreeObjectProvider();
                AssemblyTree.RefreshTreeFilter();
            }
        }

        // One selection snapshot is built and given to both the inspector and the annotation
        // controller, so both see the same selection.
        IRichSelection selection = ConstructSelection();

        _viewsController.Update(true);

        Inspector.Update(selection);
        _renderController.Update();
        // The annotation controller is told whether the "AnnotationSettings" panel is currently
        // visible.
        _annotationController.Update(selection, !IsWindowHidden("AnnotationSettings"));
        RenderView.ResumeRepaint();
    }

    /// <summary>
    /// Rebuilds the tree provider from every entity in the current product that has script actions.
    /// The annotation, overlay text box and feature handlers below all trigger this full rebuild.
    /// </summary>
    private void UpdateTreeObjectProvider()
    {
        TreeObjectProvider.Update(_appController.CadScriptDocument.GetAllEntitiesWithActions(_appController.CadProduct));
    }

    private void HandleAddedAnnotation(object sender, EventArgs eventArgs)
    {
        UpdateTreeObjectProvider();
    }

    private void HandleAddedOverlayTextBox(object sender, EventArgs eventArgs)
    {
        UpdateTreeObjectProvider();
    }

    private void HandleAddedOrRemovedFeatureToEntity(object sender, EventArgs eventArgs)
    {
        UpdateTreeObjectProvider();
    }

    /// <summary>
    /// Produces, for example, "Selmevex Core Workstation 4.2.1 - part.cpx*". Only the file name is
    /// shown, and the "*" marks unsaved changes.
    /// </summary>
    private void UpdateTitle()
    {
        // An empty or null file name shows as "New Project".
        string currentProject = string.IsNullOrEmpty(CurrentProjectFileName) ? "New Project" : CurrentProjectFileName;
        string isProjectSavedMarker = IsProjectSaved ? string.Empty : "*";
        Version currentVersion = ApplicationInfo.AppVersion;
        // Only Major, Minor and Build are used; the revision number is left out.
        string versionString = string.Format("{0}.{1}.{2}",
            currentVersion.Major,
            currentVersion.Minor,
            currentVersion.Build);
        Title = string.Format(CultureInfo.CurrentCulture, "Selmevex Core Workstation {0} - {1}{2}", versionString, Path.GetFileName(currentProject), isProjectSavedMarker);
    }

    /// <summary>
    /// Sets `_isShuttingDown` first, so visibility changes raised during closing are ignored. The
    /// save prompt appears only for unsaved projects, and only when the command line has not
    /// disabled it.
    /// </summary>
    private void HandleClosingEvent(object sender, CancelEventArgs e)
    {
        _isShuttingDown = true;
        _licenseWatcher?.ShutDown();

        if (!IsProjectSaved && !new ApplicationCommandLine().SaveProjectPromptDisabled)
        {
            if (!OnApplicationClosing())
            {
                // Cancelling the close clears the flag again, so the still-open window keeps
                // reacting to visibility changes.
                e.Cancel = true;

                _isShuttingDown = false;
            }
        }

        // Preferences are saved on both paths, including when the close was cancelled.
        save3DRenderOptions();

        saveIdeOptions();
    }

    /// <summary>
    /// The window state is stored as its enum name. Position and size are cast to int, which
    /// truncates, so Left 120.7 is stored as 120. Saving happens immediately.
    /// </summary>
    private void saveIdeOptions()
    {
        _preferences.IdeWindowState4 = this.WindowState.ToString();
        _preferences.IdeLocation = new System.Drawing.Point((int)Left, (int)Top);
        _preferences.IdeSize = new System.Drawing.Size((int)Width, (int)Height);
        _preferences.SetCustomColors(CustomColorSingleton.CustomColors);
        _preferences.Save();
    }

    /// <summary>
    /// Gathers layout, 3D view, product tree, default-folder and selected-command settings into
    /// `_preferences`, then saves them.
    /// </summary>
    private void save3DRenderOptions()
    {
        saveLayoutSettings();
        save3DViewSettings();
        saveProductStructureSettings();
        saveCommandContainerSettings();
        _preferences.SelectedCadCommandName = SelectedCadCommandName;

        _preferences.Save();
    }

    /// <summary>
    /// Restores view, tree-column and default-folder settings, the active CAD command name, and the
    /// colours, axis labels and other render options. Every load also switches the render mode to
    /// solid.
    /// </summary>
    private void loadIdeOptions()
    {
        LoadViewSettings();
        LoadProductStructureSettings();
        LoadCommandContainerSettings();

        // Load the cad command name
        try
        {
            // Used only as a check: if the stored name does not map to a known command, this
            // throws and ActiveCommandName is left unchanged.
            CadCommandNames.GetCommandEnumFromStringName(this._preferences.SelectedCadCommandName);
            InspectorView.ActiveCommandName = this._preferences.SelectedCadCommandName;
        }
        catch (Exception)
        {
            // ActiveCommandName was set to junk
        }

        // Load the misc options
        RenderView.SetPlacementWidgetSize(GetSizeInt(_preferences.PlacementWidgetSize));
        RenderView.SetSelectionColor(_preferences.SceneSelectionColor);

        Color highlightColor = _preferences.QueryHighlightColor;
        AssemblyTree.SetHighlightColor(highlightColor);
        // The WPF colour is rebuilt from the red, green and blue channels only; FromRgb makes it
        // fully opaque.
        ViewModel.DocumentStructureViewModel.HighlightColor = System.Windows.Media.Color.FromRgb(highlightColor.R, highlightColor.G, highlightColor.B);

        RenderView.SetQueryColor(highlightColor);
        RenderView.SetAssociationColor(_preferences.SceneAssociationColor);
        RenderView.SetCrossSectionCapColor(_preferences.SceneCrossSectionCapColor);
        RenderView.MouseWheelZoomInDirection = _preferences.MouseWheelZoomInDirection;

        RenderView.SetAxisLabel(_preferences.XAxisLabel, 0);
        RenderView.SetAxisLabel(_preferences.YAxisLabel, 1);
        RenderView.SetAxisLabel(_preferences.ZAxisLabel, 2);

        ViewModel.RenderModeSolidCommand.Execute(null);
        ViewModel.RenderStyleSolidButtonIsChecked = true;

        _workspaceController.AutoRefreshExports = _preferences.AutoRefreshExports;

        // Override any untransformed URL settings with a valid URL since the defaults were removed
        if (_preferences is CoreIdePreferences idePreferences)
        {
            try
            {
                // When the automation URL has a real host but the core server URL still contains
                // the placeholder host, the core server URL is replaced by the automation URL's
                // scheme and host. Its port and path are not carried over, and the result is
                // saved. A null URL throws, and that exception is logged by the catch below.
                if (!idePreferences.AutomationServerURL.Host.ToUpperInvariant().Contains("YOUR_SERVER_NAME")
                    && idePreferences.SelmevexCoreServerUrl.Host.ToUpperInvariant().Contains("YOUR_SERVER_NAME"))
                {
                    idePreferences.SelmevexCoreServerUrl = new Uri($"{idePreferences.AutomationServerURL.Scheme}://{idePreferences.AutomationServerURL.Host}");
                    idePreferences.Save();
                }
            }
            catch (Exception ex)
            {
                LoggingDocument.LogError(ex.Message);
            }
        }
    }

    /// <summary>
    /// Closes AnimationTools so that the saved layout records it as closed. The dock layout is
    /// serialised to text in `BarAndDockLayout5`.
    /// </summary>
    private void saveLayoutSettings()
    {
        HideWindow("AnimationTools");
        using (var stream = new MemoryStream())
        {
            using (var reader = new StreamReader(stream))
            {
                DockManager.SaveLayoutToStream(stream);
                // The stream is rewound after writing because the reader starts at the current
                // position, which would otherwise be the end.
                stream.Position = 0;
                var dockLayout = reader.ReadToEnd();
                _preferences.BarAndDockLayout5 = dockLayout;
            }
        }
    }

    /// <summary>
    /// An empty layout returns straight away and leaves the panels' lock and menu state untouched.
    /// A layout whose text lacks "ViewQueryPanel" is not applied at all: the current layout stays
    /// and the ViewQueries panel is closed.
    /// </summary>
    private void LoadLayoutSettings(string layout)
    {
        if (string.IsNullOrEmpty(layout))
        {
            return; // Unchanged
        }

        if (!layout.Contains("ViewQueryPanel"))
        {
            HideWindow("ViewQueries");
        }
        else
        {
            // The text is turned back into bytes as UTF-8 for the dock manager to read.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(layout)))
            {
                DockManager.RestoreLayoutFromStream(ms);
            }
        }

        updateProductStructureTitle(Selection.Count);

        // Lock down tabs
        FindDockPanel.AllowHide = false;
        FindDockPanel.AllowContextMenu = false;

        ProductStructurePanel.AllowHide = false;
        ProductStructurePanel.AllowContextMenu = false;

        TransformationInspectorPanel.AllowHide = false;
        TransformationInspectorPanel.AllowContextMenu = false;

        DeploymentSettingsPanel.AllowHide = false;
        DeploymentSettingsPanel.AllowContextMenu = false;

        DocumentStructurePanel.AllowHide = false;
        DocumentStructurePanel.AllowContextMenu = false;

        ThreeDPanel.AllowHide = false;
        ThreeDPanel.AllowContextMenu = false;

        ViewPanel.AllowHide = false;
        ViewPanel.AllowContextMenu = false;

        AnnotationPanel.AllowHide = false;
        AnnotationPanel.AllowContextMenu = false;

        DocumentPanel.AllowHide = false;
        DocumentPanel.AllowContextMenu = false;

        TablePanel.AllowHide = false;
        TablePanel.AllowContextMenu = false;

        QueryPanel.AllowHide = false;
        QueryPanel.AllowContextMenu = false;

        ViewQueryPanel.AllowHide = false;
        ViewQueryPanel.AllowContextMenu = false;

        // Refresh the view menu state of every panel
        updateViewMenuState("ProductStructure");
        updateViewMenuState("TransformationInspector");
        updateViewMenuState("Workspace");
        updateViewMenuState("Find");
        updateViewMenuState("Views");
        updateViewMenuState("AnnotationSettings");
        updateViewMenuState("Queries");
        updateViewMenuState("ViewQueries");
        updateViewMenuState("ThreeD");
        updateViewMenuState("DocumentViewer");
        updateViewMenuState("DocumentStructure");
        updateViewMenuState("TableViewer");
    }

    private void save3DViewSettings()
    {
        _preferences.RenderSettings = RenderView.RenderSettings;
        _preferences.ViewProjectionMode = RenderView.CameraSettings.Projection;
        _preferences.EnablePlacementWidgets = RenderView.EnablePlacementWidgets;
    }

    /// <summary>
    /// Copies the render view's current camera settings into a new `_cameraSettings` object, then
    /// applies the saved projection mode.
    /// </summary>
    private void LoadViewSettings()
    {
        RenderView.RenderSettings = _preferences.RenderSettings;
        _cameraSettings = new CameraSettings();
        _cameraSettings.CopySettingsFrom(this.RenderView.CameraSettings);

        // A target distance below 1e-8, including zero, is replaced with 1.0.
        if (_cameraSettings.TargetDistance < 1E-8)
        {
            _cameraSettings.TargetDistance = 1.0f;
        }

        _cameraSettings.Projection = _preferences.ViewProjectionMode;
    }

    private void saveProductStructureSettings()
    {
        // The tree filter is stored as two flags. Since the filter holds one value, at most one of
        // them is true.
        _preferences.ProductStructureColumns = AssemblyTree.VisibleColumns;

        _preferences.ProductStructureHideDeletedItems = AssemblyTree.TreeVisibilityFilter == SimpleTreeFilters.ExcludeDeleted;
        _preferences.ProductStructureHideHiddenItems = AssemblyTree.TreeVisibilityFilter == SimpleTreeFilters.ExcludeHidden;
    }

    private void LoadProductStructureSettings()
    {
        var columnString = _preferences.ProductStructureColumns;
        AssemblyTree.VisibleColumns = columnString;
    }

    private void saveCommandContainerSettings()
    {
        // The casts throw InvalidCastException if either variable holds a non-string value; null
        // stays null.
        _preferences.DefaultImportDirectory = (string)CommandContainer.GetVariable("DefaultImportDirectory");
        _preferences.DefaultExportDirectory = (string)CommandContainer.GetVariable("DefaultExportDirectory");
    }

    private void LoadCommandContainerSettings()
    {
        SetCommandContainerVariable(_preferences.DefaultImportDirectory, "DefaultImportDirectory");
        SetCommandContainerVariable(_preferences.DefaultExportDirectory, "DefaultExportDirectory");
    }

    /// <summary>
    /// A null or empty stored folder is replaced by the user's Personal (Documents) folder before
    /// being put in the container. Note the argument order: value first, variable name second.
    /// </summary>
    private void SetCommandContainerVariable(string commandContainerVariable, string variableName)
    {
        if (string.IsNullOrEmpty(commandContainerVariable))
        {
            commandContainerVariable = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        CommandContainer.SetVariable(variableName, commandContainerVariable);
    }

    private void HandleContextMenu(object sender, EventArgs e)
    {
        InternalShutDown();
    }

    /// <summary>
    /// Turns tree drag-and-drop, the two paste menu items and the legacy reorganize controls on or
    /// off together.
    /// </summary>
    public void EnableRestructure(bool state)
    {
        this.AssemblyTree.DragAndDropEnabled = state;
        this.pasteAsChildMenuItem.Visible = state;
        this.pasteAsSiblingMenuItem.Visible = state;
        this.InspectorView.ReorganizeToolViewModel.LegacyControlsVisible = state;

        // Enabling creates a fresh clipboard object and hands it to both the container and the
        // tree; disabling sets both to null. Each call that enables restructuring therefore starts
        // with an empty clipboard.
        CadTransformerClipboardInfo clipboardInfo = state ? new CadTransformerClipboardInfo() : null;
        this.CommandContainer.SetVariable("Clipboard", clipboardInfo);
        this.AssemblyTree.Clipboard = clipboardInfo;
    }

    /// <summary>
    /// Turns the WPF key into its virtual-key code, which matches the WinForms Keys value. It then
    /// adds the Control, Alt and Shift flags from the keyboard state at the moment of the call. For
    /// example, A pressed with Control down gives Keys.A | Keys.Control.
    /// </summary>
    private System.Windows.Forms.Keys ConvertKeyDownEventToKeys(Key key)
    {
        System.Windows.Forms.Keys keyPressList = (System.Windows.Forms.Keys)KeyInterop.VirtualKeyFromKey(key);
        // Key modifiers: Control, Shift, Alt.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            keyPressList |= System.Windows.Forms.Keys.Control;
        }

        if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
        {
            keyPressList |= System.Windows.Forms.Keys.Alt;
        }

        if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
        {
            keyPressList |= System.Windows.Forms.Keys.Shift;
        }

        return keyPressList;
    }

    private void HandleRenderViewMouseOverKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var keys = ConvertKeyDownEventToKeys(e.Key);

        // Only exact Ctrl+A is forwarded, so Ctrl+Shift+A does not match. All other keys are left
        // unhandled for normal routing.
        if (keys == (System.Windows.Forms.Keys.A | (System.Windows.Forms.Keys.Control)))
        {
            e.Handled = _keyHandler.HandleKeys(keys);
        }
    }

    private void HandleKeyDown(object sender, KeyEventArgs keyEventArgs)
    {
        keyEventArgs.Handled = PerformKeyAction(ConvertKeyDownEventToKeys(keyEventArgs.Key));
    }

    /// <summary>
    /// Shared by WPF key presses and browser key events. The return value becomes the event's
    /// Handled state.
    /// </summary>
    private bool PerformKeyAction(System.Windows.Forms.Keys keys)
    {
        // F1 posts contextual help to the synchronisation context to run later. It does not
        // return, so F1 is still offered to the key handler.
        if (_windowHasFocus && keys == System.Windows.Forms.Keys.F1)
        {
            _synchronizationContext.Post(ShowContextualHelp, null);
        }

        // Escape with the tree's context menu open only closes that menu, and the key handler
        // never sees it.
        if (AssemblyTree.ContextMenuStrip.Visible && keys == System.Windows.Forms.Keys.Escape)
        {
            // Hide the context menu
            AssemblyTree.ContextMenuStrip.Visible = false;
            AssemblyTree.ContextMenuStrip.Invalidate(null, true);

            return true;
        }

        return _keyHandler.HandleKeys(keys);
    }

    /// <summary>
    /// The browser already reports a Windows virtual-key code, so it is cast directly; the CEF
    /// modifier flags are then added the same way as in the WPF overload.
    /// </summary>
    private System.Windows.Forms.Keys ConvertKeyDownEventToKeys(int keyCode, CefEventFlags modifiers)
    {
        var keys = (System.Windows.Forms.Keys)keyCode;

        if ((modifiers & CefEventFlags.ControlDown) == CefEventFlags.ControlDown)
        {
            keys |= System.Windows.Forms.Keys.Control;
        }

        if ((modifiers & CefEventFlags.AltDown) == CefEventFlags.AltDown)
        {
            keys |= System.Windows.Forms.Keys.Alt;
        }

        if ((modifiers & CefEventFlags.ShiftDown) == CefEventFlags.ShiftDown)
        {
            keys |= System.Windows.Forms.Keys.Shift;
        }

        return keys;
    }

    /// <summary>
    /// Called by CefSharp before the page sees a key; only raw key-down events are looked at.
    /// Ctrl+A is handled here, and the key handler's result tells CEF whether it was consumed. Any
    /// other key the handler knows is marked as a keyboard shortcut and not consumed, so the page
    /// gets it first and OnKeyEvent receives it if the page does not handle it.
    /// </summary>
    public bool OnPreKeyEvent(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        KeyType type,
        int windowsKeyCode,
        int nativeKeyCode,
        CefEventFlags modifiers,
        bool isSystemKey,
        ref bool isKeyboardShortcut)
    {
        isKeyboardShortcut = false;

        if (type != KeyType.RawKeyDown)
        {
            return false;
        }

        var keys = ConvertKeyDownEventToKeys(windowsKeyCode, modifiers);

        if (keys == (System.Windows.Forms.Keys.A | (System.Windows.Forms.Keys.Control)))
        {
            isKeyboardShortcut = true;
            return _keyHandler.HandleKeys(keys);
        }

        isKeyboardShortcut = _keyHandler.IsKeyHandled(keys);
        return false;
    }

    public bool OnKeyEvent(
        IWebBrowser chromiumWebBrowser,
        IBrowser browser,
        KeyType type,
        int windowsKeyCode,
        int nativeKeyCode,
        CefEventFlags modifiers,
        bool isSystemKey)
    {
        // Only raw key-down events reach PerformKeyAction, so each browser key press is acted on
        // once.
        if (type != KeyType.RawKeyDown)
        {
            return false;
        }

        var keys = ConvertKeyDownEventToKeys(windowsKeyCode, modifiers);

        return PerformKeyAction(keys);
    }

    /// <summary>
    /// Decides whether an entity relates to any id in the map; only the map's keys are consulted. A
    /// null entity counts as a match. A component occurrence matches on its own id, its DAG
    /// component id, its instance id (when it has an instance) or any occurrence in its subtree. A
    /// child occurrence matches on its own id or its referenced entity's id. Anything else does not
    /// match.
    /// </summary>
    private static bool Predicate(Dictionary<int, int> entityIdToInstanceIdMap,
        object entity)
    {
        if (entity == null)
        {
            return true;
        }

        if (entity is ICadComponentOccurrence occurrence)
        {
            if (entityIdToInstanceIdMap.ContainsKey(occurrence.Id)
                || entityIdToInstanceIdMap.ContainsKey(occurrence.DagComponent.Id)
                || (occurrence.Instance != null && entityIdToInstanceIdMap.ContainsKey(occurrence.Instance.Id)))
            {
                return true;
            }

            return
                occurrence.GetSubtreeOccurrences().Any(x => entityIdToInstanceIdMap.ContainsKey(x.Id));
        }

        if (entity is ICadChildOccurrence childOccurrence)
        {
            return
                entityIdToInstanceIdMap.ContainsKey(childOccurrence.Id)
                || entityIdToInstanceIdMap.ContainsKey(childOccurrence.ReferencedEntity.Id);
        }

        return false;
    }

    /// <summary>
    /// A new RichSelection is built on every call from the current selection, product and script
    /// document.
    /// </summary>
    private IRichSelection ConstructSelection() => new RichSelection(Selection, _appController.CadProduct, _appController.CadScriptDocument);

    public bool ExecuteCommandInstance(string commandInstanceName)
    {
        return this.CommandContainer.ExecuteCommand(commandInstanceName, null);
    }

    /// <summary>
    /// Unknown names count as hidden. A known panel is hidden if it is not Visible or is in the
    /// dock manager's closed panels; a null closed list counts as not closed.
    /// </summary>
    public bool IsWindowHidden(string windowName)
    {
        LayoutPanel layoutPanel = FindPanel(windowName);
        if (layoutPanel == null)
        {
            return true;
        }

        bool isPanelClosed = DockManager.ClosedPanels?.Contains(layoutPanel) ?? false;
        return layoutPanel.Visibility != Visibility.Visible || isPanelClosed;
    }

    /// <summary>
    /// Internal method for finding the layout panel of a window.
    /// </summary>
    private LayoutPanel FindPanel(string windowName)
    {
        // Names not listed here, such as "AnimationTools" or "AddAttributes", return null, and
        // callers treat that as having no panel.
        switch (windowName)
        {
            case "ProductStructure":
                return ProductStructurePanel;
            case "DocumentStructure":
                return DocumentStructurePanel;
            case "Workspace":
                return DeploymentSettingsPanel;
            case "TransformationInspector":
                return TransformationInspectorPanel;
            case "Find":
                return FindDockPanel;
            case "Views":
                return ViewPanel;
            case "AnnotationSettings":
                return AnnotationPanel;
            case "Queries":
                return QueryPanel;
            case "ViewQueries":
                return ViewQueryPanel;
            case "ThreeD":
                return ThreeDPanel;
            case "DocumentViewer":
                return DocumentPanel;
            case "TableViewer":
                return TablePanel;
            default:
                return null;
        }
    }

    /// <summary>
    /// "AddAttributes" opens the attribute editor as a modal dialog, with a controller built around
    /// it that is not stored here. Any other known name is made visible and restored from the
    /// closed panels if needed. The view menu state is refreshed for every name, including unknown
    /// ones.
    /// </summary>
    public void ShowWindow(string windowName)
    {
        if (windowName == "AddAttributes")
        {
            var attributeEditor = new AttributeEditorForm();
            _ = new AttributeEditorController(_appController.CadScriptDocument, -1, attributeEditor, _appController.CommandContainer, CoreToolkitFactory.Instance, UserInputService);

            attributeEditor.ShowDialog();
        }
        else
        {
            // Get the layout panel for the window being asked for.
            LayoutPanel panel = FindPanel(windowName);

            if (panel != null)
            {
                if (panel.Visibility != Visibility.Visible)
                {
                    panel.Visibility = Visibility.Visible;
                }

                if (DockManager.ClosedPanels.Contains(panel))
                {
                    DockManager.DockController.Restore(panel);
                }
            }
        }

        updateViewMenuState(windowName);
    }

    /// <summary>
    /// Closes the named panel through the dock controller; an unknown name only refreshes the menu
    /// state.
    /// </summary>
    public void HideWindow(string windowName)
    {
        LayoutPanel panel = FindPanel(windowName);
        if (panel != null)
        {
            DockManager.DockController.Close(panel);
        }

        updateViewMenuState(windowName);
    }

    /// <summary>
    /// Shows the panel first if it is hidden, then makes it the active panel.
    /// </summary>
    public void FocusWindow(string windowName)
    {
        if (IsWindowHidden(windowName))
        {
            ShowWindow(windowName);
        }

        LayoutPanel panel = FindPanel(windowName);
        if (panel != null)
        {
            panel.IsActive = true;
        }

        updateViewMenuState(windowName);
    }

    /// <summary>
    /// Returns null for names with no panel.
    /// </summary>
    public string GetWindowTitle(string windowName)
    {
        return (string)this.FindPanel(windowName)?.Caption;
    }
}
}
