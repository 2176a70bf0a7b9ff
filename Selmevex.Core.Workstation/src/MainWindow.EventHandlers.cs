using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Bars;
using Selmevex.Core.Component.Render.Implementation.Toolkits;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.LegacyCommands;
using ICommand = Selmevex.Core.Framework.CommandSets.ICommand;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Members of the main window that its other pieces use and none of them defines: its state
    /// flags, the window and browser event handlers, the tree's context menu and the panel menu.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>Import or export from the command line is running: no dialogs are shown.</summary>
        private bool _IsBatchMode;
        private bool _isShuttingDown;
        private bool _windowHasFocus;
        /// <summary>Set while the window runs commands itself, so their results are not processed again.</summary>
        private bool _commandSetBeingExecuted;
        /// <summary>F1 reloads the browser instead of opening help (SELMEVEX_F1_RELOADS_BROWSER=1).</summary>
        private bool _f1ReloadsBrowser;
        private bool _renderInitialized;
        /// <summary>Trans_SaveProject.</summary>
        private ICommand _saveProjectCommand;
        private ICommand _resetViewCommand;
        private ICommand _zoomToExtentsCommand;
        /// <summary>Trans_Context_ApplyDeleteAction: the reorganize action on the tree's items.</summary>
        private ICommand assemblyHiddenItemOperations;
        private readonly BindableToolstripMenuItem pasteAsChildMenuItem = new BindableToolstripMenuItem();
        private readonly BindableToolstripMenuItem pasteAsSiblingMenuItem = new BindableToolstripMenuItem();

        /// <summary>The loaded document, which keeps the attribute values saved with it.</summary>
        private CadDocument workspace => AppController.CadDocument as CadDocument;

        private ICadScriptDocument GetScriptDocument() => CurrentCadScriptDocument;

        private ICadProduct GetLoadedProduct() => CurrentCadProduct;

        /// <summary>
        /// Once the window is shown: tracks focus, wires the user input service to the window,
        /// starts the render view when no page load will (browsers not on screen), then opens
        /// what the environment and the command line ask for.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Activated += (s, a) => _windowHasFocus = true;
            Deactivated += (s, a) => _windowHasFocus = false;
            RegisterEventHandlers();
            if (RenderView.browser.BrowserType != Browser.Type.OnScreen)
            {
                HandleOnLoadingStateEvent(null);
            }

            HandleAutoOpenProjectRequest?.Invoke(this, null);
            HandleCommandLineRequest?.Invoke(this, null);
        }

        /// <summary>
        /// After the page loaded: the render target is set up once, the stored view settings
        /// applied, and the views filled.
        /// </summary>
        private void HandleOnLoadingStateEvent(object state)
        {
            if (!_renderInitialized)
            {
                _renderInitialized = CoreApplicationInitialization();
                if (_renderInitialized)
                {
                    loadIdeOptions();
                }
            }

            UpdateData(true);
        }

        /// <summary>The page's own context menu is switched off; the render view shows the program's.</summary>
        private void DisableBrowserEmbeddedContextMenu(object state)
        {
            ContextMenuService.SetIsEnabled(((BrowserOnScreen)RenderView.browser).browser, false);
        }

        private void ShowContextualHelp(object state)
        {
            if (_f1ReloadsBrowser)
            {
                HandleReloadBrowserRequest?.Invoke(this, null);
                return;
            }

            OpenHelpLink();
        }

        private void SetSize(Size size)
        {
            Width = size.Width;
            Height = size.Height;
        }

        /// <summary>Files dragged over the window are taken when they are projects or importable.</summary>
        private void OnDragOver(object sender, DragEventArgs e)
        {
            e.Effects = GetDroppedFiles(e).Any() ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>A dropped project is opened; other dropped files are imported.</summary>
        private void OnDrop(object sender, DragEventArgs e)
        {
            var files = GetDroppedFiles(e).ToList();
            string project = files.FirstOrDefault(IsProjectFile);
            if (project != null)
            {
                ((CadTransformerUserInputService)UserInputService).ProjectFileToOpenFromCommandline = project;
                ExecuteCommandInstance("Trans_OpenProject");
            }
            else if (files.Count > 0)
            {
                ExecuteImportExportCommands(files.Select(file => new CommandlineImportExport(file, new KeyValuePair<string, string>[0])), true);
            }
        }

        private static IEnumerable<string> GetDroppedFiles(DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[] ?? new string[0];
            return files.Where(file => IsProjectFile(file) || FormatExtensions.FindImportFormat(file) != null);
        }

        /// <summary>The page reports a drop without the files; the import dialog asks for them.</summary>
        private void OnRenderViewFileDrop(object sender, EventArgs e)
        {
            ExecuteCommandInstance("Trans_ImportFile");
        }

        /// <summary>
        /// After a tool was applied (the user input service's name for UpdateData): the views,
        /// and the tree when asked, show the changed product.
        /// </summary>
        internal void RefreshUIAfterNavigation(bool refreshTree)
        {
            UpdateData(refreshTree);
        }

        /// <summary>The last import was removed: the tree and the views show the emptied product.</summary>
        private void OnImportExportCommandRemoved(object sender, EventArgs e)
        {
            UpdateData(true);
        }

        /// <summary>The paste items are enabled while the clipboard holds something.</summary>
        private void OnCommandExecuted()
        {
            var clipboard = CommandContainer.GetVariable("Clipboard") as CadTransformerClipboardInfo;
            bool canPaste = clipboard != null && clipboard.Count > 0;
            pasteAsChildMenuItem.Enabled = canPaste;
            pasteAsSiblingMenuItem.Enabled = canPaste;
        }

        private void ViewQueryChanged(object sender, EventArgs e)
        {
            updateProductStructureTitle(Selection.Count);
        }

        private void OnStartedPlaying(object sender, AnimationSequenceEventArgs e)
        {
            Inspector.StartedPlayingAnimation();
        }

        private void OnFinishedPlaying(object sender, AnimationSequenceFinishedEventArgs e)
        {
            Inspector.FinishedPlayingAnimation();
        }

        /// <summary>Asks whether to save the changed project; a saved project needs no answer.</summary>
        private ConfirmationResponse AskWhetherToSaveTheProjectOrCancelTheAction()
        {
            if (IsProjectSaved)
            {
                return ConfirmationResponse.NoAnswer;
            }

            switch (MessageBox.Show(this, "Do you want to save the changes to the project?", "Core Workstation", MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
            {
                case MessageBoxResult.Yes:
                    return ConfirmationResponse.Yes;
                case MessageBoxResult.No:
                    return ConfirmationResponse.No;
                default:
                    return ConfirmationResponse.Cancel;
            }
        }

        /// <summary>
        /// After a change that leaves the project's exported files stale (true), they are written
        /// again when the settings ask for automatic refresh. False: the exports were just written.
        /// </summary>
        private void ProcessExportedFiles(bool exportsAreStale)
        {
            if (!exportsAreStale || _commandSetBeingExecuted || !_preferences.AutoRefreshExports || CurrentCadScriptDocument == null)
            {
                return;
            }

            _commandSetBeingExecuted = true;
            try
            {
                ExecuteCommandInstance("Trans_RefreshExport");
            }
            finally
            {
                _commandSetBeingExecuted = false;
            }
        }

        /// <summary>The panel's show/hide button is checked while the panel is shown.</summary>
        private void updateViewMenuState(string windowName)
        {
            BarCheckItem button;
            switch (windowName)
            {
                case "ProductStructure": button = productStructureShowHideCommandButton; break;
                case "DocumentStructure": button = documentStructureShowHideCommandButton; break;
                case "TransformationInspector": button = transformationInspectorShowHideCommandButton; break;
                case "Workspace": button = deploymentSettingsShowHideCommandButton; break;
                case "Views": button = viewsShowHideCommandButton; break;
                case "AnnotationSettings": button = entityDefaultAnnotationSettingsShowHideCommandButton; break;
                case "Queries": button = inspectionShowHideCommandButton; break;
                case "ViewQueries": button = viewQueriesShowHideCommandButton; break;
                case "ThreeD": button = renderViewShowHideCommandButton; break;
                case "DocumentViewer": button = documentViewShowHideCommandButton; break;
                case "TableViewer": button = tableViewShowHideCommandButton; break;
                default: return;
            }

            button.IsChecked = !IsWindowHidden(windowName);
        }

        /// <summary>Puts the panels as the layout text has them.</summary>
        private void ApplyDockLayout(string layout)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(layout)))
            {
                DockManager.RestoreLayoutFromStream(stream);
            }

            foreach (var windowName in new[] { "ProductStructure", "DocumentStructure", "TransformationInspector", "Workspace", "Views", "AnnotationSettings", "Queries", "ViewQueries", "ThreeD", "DocumentViewer", "TableViewer" })
            {
                updateViewMenuState(windowName);
            }
        }

        /// <summary>The view buttons run the zoom and reset commands the constructor registered.</summary>
        private void SetupAdditionalCommandButtons()
        {
            zoomToExtentsCommandButton.Command = new CoreCommandWrapper(CommandContainer, _zoomToExtentsCommand, Dispatcher);
            resetViewCommandButton.Command = new CoreCommandWrapper(CommandContainer, _resetViewCommand, Dispatcher);
        }

        private void TogglePerspectiveMode()
        {
            _mainWindowModel.ToggleProjectionCommand?.Execute(null);
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// The tree's context menu: cut, copy and the two pastes, bound to their commands.
        /// </summary>
        private void CreateContextMenu()
        {
            var binder = new CommandBinderWpf(CommandContainer, AssemblyTreeControl, _keyHandler);
            var cutMenuItem = new BindableToolstripMenuItem();
            var copyMenuItem = new BindableToolstripMenuItem();
            binder.BindCommandToMenuItem(CommandContainer.AddCommand(CommandInstanceNames.Trans_CutToClipboard, new CutToClipboardCommand()), cutMenuItem);
            binder.BindCommandToMenuItem(CommandContainer.AddCommand(CommandInstanceNames.Trans_CopyToClipboard, new CopyToClipboardCommand()), copyMenuItem);
            binder.BindCommandToMenuItem(CommandContainer.AddCommand(CommandInstanceNames.Trans_PasteFromClipboard, new PasteFromClipboardCommand()), pasteAsChildMenuItem);
            binder.BindCommandToMenuItem(CommandContainer.AddCommand(CommandInstanceNames.Trans_PasteDeepFromClipboard, new PasteDeepFromClipboardCommand()), pasteAsSiblingMenuItem);

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { cutMenuItem, copyMenuItem, pasteAsChildMenuItem, pasteAsSiblingMenuItem });
            AssemblyTree.ContextMenuStrip = menu;
        }
    }
}
