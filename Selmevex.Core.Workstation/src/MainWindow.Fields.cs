/*
 * Builds and wires the application's main window: it sets up logging, starts a license checkout on
 * a background task, fills the tree image lists, creates the application, render and feature
 * controllers, and registers the window's event handlers and named command variables. The
 * constructor's order matters: named controls exist only after InitializeComponent, the render
 * view and tree provider must exist before the controllers that take them, and the license task is
 * joined near the end, so checkout overlaps the rest of startup. Browser loading and request
 * handlers use the captured synchronization context and the render view. ValidateLicense sets
 * editing permissions from an environment variable.
 */
using Selmevex.Core.Component.Render.Implementation.Toolkits;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Implementation.CommonControls.Render;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Animation;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Logging.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.License;
using Selmevex.Core.Workstation.Controllers;
using Selmevex.Core.Workstation.LegacyCommands;
using CefSharp;
using DevExpress.Xpf.Docking.Base;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Size = System.Windows.Size;

namespace Selmevex.Core.Workstation
{
    public partial class MainWindow : ICoreWindowManager, ILicensedComponent, ILicenseEventHandler, IKeyboardHandler
    {

        #region classVars
        /// <summary>
        /// Icons for the tree's columns, keyed by index; the column setup in the constructor refers
        /// to them by position, e.g. "Use Count" uses index 6 and "Action Type" uses index 0.
        /// </summary>
        private readonly System.Windows.Forms.ImageList _columnsImageList = new System.Windows.Forms.ImageList();

        /// <summary>
        /// Icons for tree nodes: a resource stream plus three overlay images appended after it,
        /// then named 0 to 20 in the constructor.
        /// </summary>
        private readonly System.Windows.Forms.ImageList _selectImageList = new System.Windows.Forms.ImageList();

        /// <summary>
        /// View model set as the window's DataContext and shared with several controllers, so they
        /// all read and write one instance.
        /// </summary>
        private readonly MainWindowViewModel _mainWindowModel = new MainWindowViewModel();

        private readonly BindableToolstripMenuItem _fileCloseMenuItem = new BindableToolstripMenuItem();
        private readonly BindableToolstripMenuItem _fileSaveMenuItem = new BindableToolstripMenuItem();
        /// <summary>
        /// Two separate reorganize view models: the optimize one backs the context apply-delete
        /// command, and both get their edit permission from ValidateLicense.
        /// </summary>
        private readonly ReorganizeToolViewModel _reorganizeOptimizeViewModel = new ReorganizeToolViewModel();
        private readonly ReorganizeToolViewModel _reorganizeSimplifyViewModel = new ReorganizeToolViewModel();

        #endregion


        public MainWindow(IGeneralApplicationPreferences preferences, Selmevex.Core.Component.Render.Implementation.Toolkits.Browser.Type browserType)
        {
            // Logging is configured first, with verbose level and its event log, file and entry
            // format connectors, so every later startup step can log.
            LoggingDocument.Instance.LoggingLevel = LoggingLevel.Verbose;
            LoggingDocument.Instance.SetApplicationType(LoggingApplicationType.Workstation);
            IEventLogConnector eventLogConnector = new CoreEventLogConnector();
            LoggingDocument.Instance.SetEventLogConnector(eventLogConnector);
            IDataConnector dataConnector = new CoreFileConnector();
            LoggingDocument.Instance.SetFileLogConnector(dataConnector);
            IFormat logFormat = new CoreLogEntryFormat();
            LoggingDocument.Instance.SetLogEntryFormat(logFormat);

            // The F1 browser reload switch turns on only when the variable is exactly "1"; an
            // unset variable or any other value leaves it off.
            var f1 = System.Environment.GetEnvironmentVariable("SELMEVEX_F1_RELOADS_BROWSER");
            if (f1 != null && f1 == "1")
                _f1ReloadsBrowser = true;
            // The license checkout runs on a task so it overlaps the rest of construction; the
            // captured flag is read after the wait further down, which gives the task up to 30
            // seconds.
            _licenseWatcher = new LicenseWatcher(this);
            bool selmevexLicenseAcquired = false;
            Task t = new Task(new Action(() =>
            {
                selmevexLicenseAcquired = _licenseWatcher.TryCheckoutAppLicense(false);
            }));
            t.Start();
            _preferences = preferences;
            Name = "Transformer";
            DataContext = _mainWindowModel;


            // Registered before most setup so exceptions thrown during the rest of construction
            // reach the handler.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(onCoreException);
            CustomColorSingleton.CustomColors = preferences.GetCustomColors();

            // The connector model gets delegates to this window's own methods, so it reads the
            // current script document, product and attribute values through the window.
            CoreToolkitFactory.Instance.DataConnectorModel = new AttributeDataConnectorModel(GetScriptDocument, GetLoadedProduct, GetAttributeValue);
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainWindowResources));
            // The column images come from the resource stream, and each index gets a key name; the
            // order must match the indices the tree columns use.
            _columnsImageList.ImageStream = (System.Windows.Forms.ImageListStreamer)resources.GetObject("treeColumnsImageListImageStream");
            _columnsImageList.TransparentColor = Color.White;
            _columnsImageList.Images.SetKeyName(0, "reorganize.png");
            _columnsImageList.Images.SetKeyName(1, "change-attributes.png");
            _columnsImageList.Images.SetKeyName(2, "tessellate.png");
            _columnsImageList.Images.SetKeyName(3, "annotate.bmp");
            _columnsImageList.Images.SetKeyName(4, "inspectionplanning.png");
            _columnsImageList.Images.SetKeyName(5, "blank.png");
            _columnsImageList.Images.SetKeyName(6, "#.png");
            _columnsImageList.Images.SetKeyName(7, "polygons.png");
            _columnsImageList.Images.SetKeyName(8, "face count.png");
            // The stream holds the first images, and the three overlay images added next take the
            // following slots, which the key names 18 to 20 cover.
            _selectImageList.ImageStream = (System.Windows.Forms.ImageListStreamer)resources.GetObject("treeNodeImageListImageStream");
            _selectImageList.Images.Add((System.Drawing.Image)resources.GetObject("overlaytextbox_visible"));
            _selectImageList.Images.Add((System.Drawing.Image)resources.GetObject("overlaytextbox_partial"));
            _selectImageList.Images.Add((System.Drawing.Image)resources.GetObject("overlaytextbox_hidden"));
            _selectImageList.TransparentColor = Color.White;

            _selectImageList.Images.SetKeyName(0, "assembly2 full.bmp");
            _selectImageList.Images.SetKeyName(1, "assembly2 half.bmp");
            _selectImageList.Images.SetKeyName(2, "assembly2 ghosted.bmp");
            _selectImageList.Images.SetKeyName(3, "assembly full.bmp");
            _selectImageList.Images.SetKeyName(4, "assembly half.bmp");
            _selectImageList.Images.SetKeyName(5, "assembly ghosted.bmp");
            _selectImageList.Images.SetKeyName(6, "part full.bmp");
            _selectImageList.Images.SetKeyName(7, "part half.bmp");
            _selectImageList.Images.SetKeyName(8, "part ghosted.bmp");
            _selectImageList.Images.SetKeyName(9, "pmi-visible.bmp");
            _selectImageList.Images.SetKeyName(10, "pmi-partial.bmp");
            _selectImageList.Images.SetKeyName(11, "pmi-hidden.bmp");
            _selectImageList.Images.SetKeyName(12, "views-14x14.png");
            _selectImageList.Images.SetKeyName(13, "views-14x14.png");
            _selectImageList.Images.SetKeyName(14, "views-14x14.png");
            _selectImageList.Images.SetKeyName(15, "3d-geometry full.png");
            _selectImageList.Images.SetKeyName(16, "3d-geometry half.png");
            _selectImageList.Images.SetKeyName(17, "3d-geometry ghosted.png");
            _selectImageList.Images.SetKeyName(18, "overlaytextbox-visible.bmp");
            _selectImageList.Images.SetKeyName(19, "overlaytextbox-partial.bmp");
            _selectImageList.Images.SetKeyName(20, "overlaytextbox-hidden.bmp");

            // The named controls (AssemblyTreeControl, DockManager, ViewsView, FindView, AnnotationTool, WorkspaceView and others) exist only after this call,
            // so everything that uses them must come after it.
            InitializeComponent();
            // Captured after InitializeComponent so later browser callbacks, which may arrive off
            // the UI thread, can post their work back to this context.
            _synchronizationContext = AsyncOperationManager.SynchronizationContext;

            HandleCommandLineRequest += OnHandleCommandLineRequest;
            HandleReloadBrowserRequest += OnHandleReloadBrowserRequest;
            HandleAutoOpenProjectRequest += OnHandleAutoOpenProjectRequest;
            this.Name = "Transformer";
            // Lifecycle, drag/drop and keyboard events are hooked here; PreviewKeyDown sees keys
            // before KeyDown and before child controls.
            this.IsVisibleChanged += HandleIsVisibleChanged;
            this.Loaded += new RoutedEventHandler(OnLoaded);
            this.Closing += new System.ComponentModel.CancelEventHandler(HandleClosingEvent);
            this.Closed += new EventHandler(HandleContextMenu);
            this.DragOver += new DragEventHandler(OnDragOver);
            this.Drop += new DragEventHandler(OnDrop);
            this.KeyDown += new KeyEventHandler(HandleKeyDown);
            this.PreviewKeyDown += new KeyEventHandler(HandleRenderViewMouseOverKeyDown);

            // Caching follows the preference unless the variable is exactly "off"; the variable
            // can only turn caching off, never on.
            var cacheSetting = System.Environment.GetEnvironmentVariable("SELMEVEX_CACHE");
            bool useCache = preferences.CachingEnabled;
            if (cacheSetting == "off")
            {
                System.Console.WriteLine("Disabling AppController Cache");
                useCache = false;
            }
            // Created before every controller below, since each of them takes the app controller.
            _appController = new AppController(useCache);
            _appController.ImportExportCommandRemoved += OnImportExportCommandRemoved;
            _appController.BrokeredEvent += new EventHandler<BrokeredEventArgs>(OnDocumentBrokeredEvent);

            UserInputService = new CadTransformerUserInputService(this);
            Selection = new BasicSelection();
            // This single ViewSelection is stored as a command variable and also passed to the
            // views and annotation controllers, so commands and controllers share one selection
            // state.
            ViewSelection selectionInfo = new ViewSelection();
            CommandContainer.SetVariable<ViewSelection>("ViewSelection", selectionInfo);
            // Starts with no target location, shown by -1.
            TargetLocation = -1;
            CommandContainer.SetVariable<CadTransformerClipboardInfo>("Clipboard", null);
            OnCommandExecuted();//This enables/disables the cut and pasteCommand based on the clipboard state

            // One key handler is built here and later given to both the assembly tree and the
            // render view, so both route shortcuts to the same command container.
            _keyHandler = new KeyHandlerWpf(CommandContainer, Dispatcher);
            _acwDragHandler = new AcwDragHandler();

            // Needs RenderViewGrid, which exists only after InitializeComponent.
            RenderView = new RenderView(browserType, RenderViewGrid, this as IKeyboardHandler, _acwDragHandler);

            // Only the on-screen browser gets the loading-state and file-drop hooks; the cast
            // below holds only for that type, so the test browser type skips them.
            if (RenderView.browser.BrowserType == Selmevex.Core.Component.Render.Implementation.Toolkits.Browser.Type.OnScreen)
            {
                BrowserOnScreen browserInstance = (BrowserOnScreen)RenderView.browser;
                browserInstance.browser.LoadingStateChanged += new EventHandler<LoadingStateChangedEventArgs>(OnLoadingStateEvent);
                RenderView.FileDropEvent += OnRenderViewFileDrop;
            }

            // Command execution and variable changes are observed from here on; the variables set
            // before this point were not reported to OnVariabledSet.
            this.CommandContainer.CommandExecuting += new EventHandler<CommandExecuteEventArgs>(OnBeforeCommandExecutes);
            this.CommandContainer.CommandExecuted += new EventHandler<CommandExecuteEventArgs>(OnCommandExecutes);
            this.CommandContainer.VariableSet += new EventHandler<VariableSetEventArgs>(OnVariabledSet);

            // The tree gets the shared Selection before the provider is built, so both see the
            // same selection object.
            AssemblyTree = AssemblyTreeControl;
            AssemblyTree.Selection = Selection;


            // AssemblyTreeControl is passed for two parameters.
            TreeObjectProvider = new TreeObjectProvider(
                AssemblyTreeControl,
                Selection,
                AssemblyTreeControl,
                setTreeData);

            AssemblyTree.TreeObjectProvider = TreeObjectProvider;

            AssemblyTree.ColumnsImageList = _columnsImageList;
            AssemblyTree.SelectImageList = _selectImageList;

            AssemblyTree.FilterChanged += ViewQueryChanged;
            // The tree's image info is set up for the restructure command before the columns that
            // show those images are added.
            ECadCommandType etree = CadCommandNames.GetCommandEnumFromStringName("RestructureProductCmd");
            AssemblyTree.UpdateImageInfo(etree);

            // The last argument of each number or image column is an index into the columns image
            // list, e.g. 7 is "polygons.png" for the polygon count.
            AssemblyTree.AddTheNameColumn("DisplayName");
            AssemblyTree.AddNumberColumn("Use Count", "PostDeleteUseCount", false, 6);
            AssemblyTree.AddNumberColumn("Number of Polygons", "PolygonCount", false, 7);
            AssemblyTree.AddNumberColumn("Number of Faces", "FaceCount", false, 8);
            AssemblyTree.AddTheImageColumn("Action Type", "HasSticker", true, 0);
            AssemblyTreeControl.AutosizeColumns();

            if (!CheckLicense())
                this.Close();

            // Built after the render view, tree provider and selection, which it takes; the
            // animation engine and later controllers depend on it.
            _renderController = new RenderController(RenderView, _appController, _mainWindowModel, TreeObjectProvider, Selection);

            // The animation engine runs through the render controller and is stored as a command
            // variable so commands can reach it by name.
            AnimationEngine animationToolKit = new AnimationEngine(_renderController, new UiTimer(8));
            animationToolKit.StartedPlaying += new EventHandler<AnimationSequenceEventArgs>(OnStartedPlaying);
            animationToolKit.FinishedPlaying += new EventHandler<AnimationSequenceFinishedEventArgs>(OnFinishedPlaying);
            CommandContainer.SetVariable<IAnimationEngine>("AnimationEngine", animationToolKit);

            // A new window starts with no project file name and counts as saved, and the title is
            // updated to match.
            CurrentProjectFileName = "";
            IsProjectSaved = true;

            UpdateTitle();

            CommandContainer.SetVariable<DeleteSettings>("DeleteSettings", new DeleteSettings { DeleteAction = EPartDeletionMode.DeleteRecord });
            CommandContainer.SetVariable<RenderView>("RenderView", RenderView);
            CommandContainer.SetVariable<IGeneralApplicationPreferences>("Ide_GeneralPreferences", _preferences);
            
            // Fixed values stored under the names True, False and Null so commands can look
            // constants up by name.
            CommandContainer.SetVariable<bool>("True", true);
            CommandContainer.SetVariable<bool>("False", false);
            CommandContainer.SetVariable<bool?>("Null", null);
            
            // The apply-delete context command uses the optimize reorganize view model; the other
            // commands are kept in fields for later use.
            assemblyHiddenItemOperations = CommandContainer.AddCommand("Trans_Context_ApplyDeleteAction", new ApplyReorganizeActionCommand(_reorganizeOptimizeViewModel));
            _zoomToExtentsCommand = CommandContainer.AddCommand("Trans_ZoomToExtents", new ZoomToExtentsCommand());
            _resetViewCommand = CommandContainer.AddCommand("Trans_ResetView", new ResetViewCommand());
            _saveProjectCommand = CommandContainer.AddCommand("Trans_SaveProject", new SaveProjectCommand());
            this.DockManager.DockItemClosed += new DockItemClosedEventHandler(this.onWindowPanel_Closed);

            // One object type filter is shared by the find, query and transformation controllers,
            // so they filter alike.
            ObjectTypeFilter objectTypeFilter = new ObjectTypeFilter(this);
            _viewsController = new ViewsController(ViewsView, _appController, RenderView, Selection, _resetViewCommand, UserInputService, selectionInfo, TreeObjectProvider, this);
            _findController = new FindController(FindView, _appController, Selection, new FindViewModel(), objectTypeFilter, _mainWindowModel.DocumentStructureViewModel);
            _queryController = new QueryController(InspectorView.QueryView, QueryListView, ViewQueryListView, _appController, _columnsImageList, Selection, objectTypeFilter, _mainWindowModel.DocumentStructureViewModel, _mainWindowModel);
            _documentStructureController = new DocumentStructureController(_mainWindowModel.DocumentStructureViewModel, _appController, Selection, this);
            _transformPropertiesController = new TransformationInspectorController(AssemblyTreeControl, AssemblyTreeControl, _renderController, CommandContainer, TransformationInspector, TreeObjectProvider, _appController, UserInputService, new ReorganizeSettingsMapper(GetLoadedProduct), Selection, animationToolKit, objectTypeFilter, _mainWindowModel);

            // The title follows the inspector's active command; it is called once now so it is
            // right before any change.
            Inspector.ActiveCommandChanged += UpdateTitle;
            UpdateTitle(this, EventArgs.Empty);


            // When the render view reports ResetViewOnReload and the setting is on, the inspection
            // tool state is reset as well.
            RenderView.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "ResetViewOnReload" && RenderView.GetResetViewOnReload())
                {
                    _transformPropertiesController.ResetInspectionToolState();
                }
            };

            // The annotation tool gets its view model before the controller that uses it is built.
            AnnotationTool.ViewModel = new AnnotationToolViewModel();
            _annotationController = new AnnotationController(CommandContainer, AnnotationTool.ViewModel, Selection, _appController, selectionInfo);
            _workspaceController = new WorkspaceController(WorkspaceView, AppController, UserInputService, Selection, _mainWindowModel);
            // Commands, bindings and the context menu are set up after all controllers exist, and
            // restructuring starts disabled.
            InitialiseCommands();
            CreateCommandBindings();
            CreateContextMenu();
            EnableRestructure(false);
            AssemblyTreeControl.ShortcutKeyHandler = _keyHandler;
            RenderView.ShortcutKeyHandler = _keyHandler;
            AssemblyTree.TreeDragDropOccurred += new EventHandler<EventArgs>(onDragDrop);
            AssemblyTree.TreeDragOverNode += new EventHandler<Selmevex.Core.Framework.Utility.CustomEventArgs.SelmevexTreeDragDropEventArgs>(onDragOver);
            ((INotifyPropertyChanged)preferences).PropertyChanged += new PropertyChangedEventHandler(OnPreferencesChanged);
            // Render preferences applied at startup; the text height is divided by 1000, so a
            // preference of 5 becomes 0.005.
            CoreToolkitFactory.Instance.EnableMeshOptimizationCache = preferences.EnableMeshOptimizationCache;
            RenderController.MvcView.AnnotationTextHeight = preferences.AnnotationTextHeight / 1000.0f;
            System.Drawing.Point windowLocation = preferences.IdeLocation;

            // With no saved location the window opens maximized; otherwise state, position and
            // size are restored, and Enum.Parse throws if the stored state string names no
            // WindowState value.
            if (windowLocation.X == -21 && windowLocation.Y == -21) //The default location (when no preferences file exists)
            {
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.WindowState = (WindowState)Enum.Parse(typeof(WindowState), preferences.IdeWindowState4);
                this.Left = windowLocation.X; //Left and Top are in WPF Coordinates not Win forms screen coordinates.
                this.Top = windowLocation.Y;
                System.Drawing.Size s = preferences.IdeSize;
                this.SetSize(new Size(s.Width, s.Height));
            }

            // The saved bar and dock layout is loaded once the dock manager and its panels exist.
            var monitorSettings = preferences.BarAndDockLayout5;
            LoadLayoutSettings(monitorSettings);            

            // Waits up to 30,000 ms, i.e. 30 seconds, for the background checkout; on timeout the
            // user is warned and startup goes on, with the flag holding whatever the task has set
            // by then.
            if (!t.Wait(30 * 1000))
            {
                LoggingDocument.Instance.Log(LoggingLevel.Error, "error", "The license check did not complete within the expected time. Please report this to support@vendor.example");
                UserInputService.ShowWarningMessage("The license check did not complete within the expected time. Please report this to support@vendor.example", "License Check Timeout");
            }
            // If no license was acquired, the WS license is closed and one more checkout is
            // attempted, synchronously this time.
            if (!selmevexLicenseAcquired)
            {
                LoggingDocument.Instance.Log(LoggingLevel.Error, "error", "Core Workstation license could not be obtained.");
                CloseLicense(DevType.WS);
                _licenseWatcher.TryCheckoutAppLicense(false);
            }

            if (IsLicensed())
            {
                // Update checks run only for a licensed app with the preference on, and at most
                // once in seven days: the last check time is read from the registry as ticks,
                // defaulting to the tick count of 1970-01-01.
                if (preferences.CheckForUpdates)
                {
                    bool addThreadForUpdateCheck = true;
                    try
                    {
                        // A check three days ago gives ticks above those of a week ago, so no
                        // thread is started; any failure reading or parsing the value leaves the
                        // check enabled.
                        long lastChecked = long.Parse((string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Selmevex", "LastWorkstationSoftwareUpdateCheck", new DateTime(1970, 01, 01).Ticks.ToString(CultureInfo.InvariantCulture)));
                        DateTime timeAWeekAgo = DateTime.Now - new TimeSpan(7, 0, 0, 0);
                        if (lastChecked > timeAWeekAgo.Ticks)
                        {
                            addThreadForUpdateCheck = false;
                        }
                    }
                    catch
                    {
                    }
                    if (addThreadForUpdateCheck)
                    {
                        try
                        {
                            // The current time is recorded before the check starts; a failed write
                            // is ignored.
                            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Selmevex", "LastWorkstationSoftwareUpdateCheck", DateTime.Now.Ticks);
                        }
                        catch { }
                        // The update page opens on its own thread so the constructor does not
                        // wait; SetApartmentState must be called before Start.
                        var thread = new Thread(openSoftwareUpdatesPage) { Name = "Auto Check For Updates Thread" };
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start();
                    }
                }
            }

            // Test mode is on only for the on-screen test browser type.
            _appController.RenderTK.RenderTarget.SetIsTestMode(browserType == Selmevex.Core.Component.Render.Implementation.Toolkits.Browser.Type.OnScreenTest);

            ValidateLicense();
            // Last step of startup: once licensing is settled, the window begins with a new empty
            // project.
            ExecuteCommandInstance("Trans_NewProject");
        }

        private void OnHandleReloadBrowserRequest(object window, object args)
        {
            // The project is reset before the browser reloads; Reload(true) ignores the browser
            // cache, and the cast assumes an on-screen browser.
            ExecuteCommandInstance("Trans_NewProject");
            var acwBrowser = (Selmevex.Core.Component.Render.Implementation.Toolkits.BrowserOnScreen)RenderView.browser;
            acwBrowser.browser.GetBrowser().Reload(true);
        }

        private void OnHandleAutoOpenProjectRequest(object window, object args)
        {
            // Only a non-empty variable opens a project; the path is set on the user input service
            // before the open-project command runs.
            var openProjectFile = Environment.GetEnvironmentVariable("SELMEVEX_AUTO_OPEN_PROJECT");
            if (openProjectFile != null && openProjectFile != "")
            {
                (UserInputService as CadTransformerUserInputService).ProjectFileToOpenFromCommandline = openProjectFile;
                ExecuteCommandInstance("Trans_OpenProject");
            }
        }

        private void OnLoadingStateEvent(object sender, LoadingStateChangedEventArgs e)
        {
            // Acts only when loading has finished: background colours, camera settings and
            // placement widgets are reapplied, and the remaining UI work is posted to the captured
            // context.
            if (!e.IsLoading)
            {
                RenderView.SetBackgroundGradientTopColor(_preferences.SceneBackgroundGradientTopColor);
                RenderView.SetBackgroundGradientBottomColor(_preferences.SceneBackgroundGradientBottomColor);
                RenderView.SetCameraSettings(_cameraSettings, true);
                RenderView.SetEnablePlacementWidgets(_preferences.EnablePlacementWidgets);
                _synchronizationContext.Post(HandleOnLoadingStateEvent, null);

                #region Browser context menu
                // The embedded context menu is turned off only for the on-screen browser, again by
                // posting to the UI context.
                if (RenderView.browser.BrowserType == Selmevex.Core.Component.Render.Implementation.Toolkits.Browser.Type.OnScreen)
                {
                    _synchronizationContext.Post(DisableBrowserEmbeddedContextMenu, null);
                }
                #endregion
            }
        }

        private void OnHandleCommandLineRequest(object window, object args)
        {
            // The window closes when handling the extra command-line arguments returns true.
            if (HandleAddtionalCommandLineArgs())
            {
                this.Close();
            }
            return;
        }

        private void OnDocumentBrokeredEvent(object sender, BrokeredEventArgs e)
        {
            // Only CommandsAdded events whose data is an ECadCommandType array are handled; if
            // QueryCmd is among them the inspector switches to the query command, and other events
            // or data are ignored.
            if (e.EventType == BrokeredEventType.CommandsAdded)
            {
                ECadCommandType[] commandTypes = e.Data as ECadCommandType[];
                if (commandTypes != null)
                {
                    if (commandTypes.Any(commandType => commandType == ECadCommandType.QueryCmd))
                    {
                        InspectorView.ActiveCommandName = "QueryCmd";
                    }
                }
            }
        }

        /// <summary>
        /// Passes through to the views controller, which the constructor creates.
        /// </summary>
        public ViewsViewModel ViewsViewModel
        {
            get
            {
                return _viewsController.ViewModel;
            }
        }

        private void ValidateLicense()
        {
            // Editing is enabled unless the variable is exactly "1"; when unset, every flag below
            // is true.
            bool enableRecipeEditing = (System.Environment.GetEnvironmentVariable("SELMEVEX_LIMIT_RECIPE_EDITING") != "1");
            WorkspaceViewModel.CanEditSettings = enableRecipeEditing;
            WorkspaceViewModel.CanRemoveItems = enableRecipeEditing;
            QueryViewModel.CanEdit = enableRecipeEditing;
            InspectorView.SimplifyToolViewModel.CanEdit = enableRecipeEditing;
            InspectorView.ReorganizeToolViewModel.CanEdit = enableRecipeEditing;
            _reorganizeOptimizeViewModel.CanEdit = enableRecipeEditing;
            _reorganizeSimplifyViewModel.CanEdit = enableRecipeEditing;
            _mainWindowModel.CanEditAttributes = enableRecipeEditing;
            _mainWindowModel.CanClearActions = enableRecipeEditing;
        }
    }
}
