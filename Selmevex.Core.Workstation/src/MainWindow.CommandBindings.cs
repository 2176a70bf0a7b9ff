/*
 * Wires the main window's controls to a shared command container and defines the small actions
 * those bindings call. CreateCommandBindings registers each command under a string key, seeds
 * container variables, and attaches the commands to buttons, checkable bar items, the view model
 * and keyboard shortcuts. It also adds shortcuts that exist only under a debugger, builds a help
 * menu from PDF files found through a registry path, and calls InitializeCommands last. Container
 * commands reach controls through a CoreCommandWrapper that pairs the container, the command and
 * the window's Dispatcher, while plain methods are wrapped in DumbCommand. The remaining methods
 * toggle the camera mode, copy fingerprints to the clipboard, filter the tree from a stored query,
 * select entities from typed ids and open the support page.
 */
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.License;
using CefSharp;
using DevExpress.Xpf.Docking;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Text.Json;
using CefSharp.Wpf;
using System.Windows.Controls;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using System.Windows.Forms;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using DockLayoutManager = DevExpress.Xpf.Docking.DockLayoutManager;
using MessageBox = System.Windows.MessageBox;
using ICommand = Selmevex.Core.Framework.CommandSets.ICommand;
using DevExpress.Xpf.Bars;
using Selmevex.Core.Workstation.LegacyCommands;
using Selmevex.Core.Framework.Preferences;
using System.Windows.Shapes;
using Selmevex.Core.Framework.DynamicObjectModel;
using DevExpress.Xpf.Docking.Base;


namespace Selmevex.Core.Workstation
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, ICoreWindowManager
	{
		/// <summary>
		/// Order matters here: a command must be added before anything wraps it, binds it or looks
		/// it up by key, and InitializeCommands runs only after every registration in this method
		/// has happened.
		/// </summary>
		private void CreateCommandBindings()
		{
			// Within this method the binder is used only by AddReorganizeCommand, for the
			// drag-and-drop reorganize command.
			CommandBinderWpf commandBinder = new CommandBinderWpf(CommandContainer, AssemblyTreeControl, _keyHandler);
			// The cast fixes the argument's compile-time type as DeleteSettings, so the null value
			// is passed as that type rather than as a bare null.
			CommandContainer.SetVariable("NoDeleteSettings", (DeleteSettings)(null));

			// Each AddCommand registers a command under its key and returns it, and the local
			// keeps it so it can be wrapped for a button or given a shortcut below.
			ICommand viewImportExportReportCommand = CommandContainer.AddCommand("Trans_ViewImportExportReports",
				new ViewImportExportReportsCommand());

			ICommand selectAllCommand = CommandContainer.AddCommand("Trans_SelectAll",
				new SelectAllCommand());

			ICommand clearSelectionCommand = CommandContainer.AddCommand("Trans_ClearSelection",
				new ClearSelectionCommand());

			ICommand openProjectCommand = CommandContainer.AddCommand("Trans_OpenProject",
				new OpenProjectCommand());


			ICommand refreshCommand = CommandContainer.AddCommand("Trans_RefreshAll",
				new RefreshAllCommand());

			ICommand refreshImportCommand = CommandContainer.AddCommand("Trans_RefreshImport",
				new RefreshImportCommand());

			ICommand refreshExportCommand = CommandContainer.AddCommand("Trans_RefreshExport",
				new RefreshExportCommand());

			ICommand importFileCommand = CommandContainer.AddCommand("Trans_ImportFile",
				new ImportFileCommand());

			// Despite the local's name, this is the AddPlugIns command, and it is later exposed as
			// ViewModel.AddPlugInsCommand.
			ICommand buildCadReaderCommand = CommandContainer.AddCommand("Trans_AddPlugIns",
				new AddPlugInsCommand());

			ICommand exportFileCommand = CommandContainer.AddCommand("Trans_ExportFile",
				new ExportFileCommand());

			ICommand publishToMBECommand = CommandContainer.AddCommand("Trans_ExportToMBEWeb",
				new PublishToMBEWebCommand());

			ICommand saveProjectAsCommand = CommandContainer.AddCommand("Trans_SaveProjectAs",
				new SaveProjectAsCommand());

			ICommand newProjectCommand = CommandContainer.AddCommand("Trans_NewProject",
				new NewProjectCommand());

			ICommand deployAutomationRecipeCommand = CommandContainer.AddCommand("Trans_DeployAutomationRecipe",
				new DeployAutomationRecipeCommand());

			ICommand showAnnotationSettingsCommand = CommandContainer.AddCommand("Trans_ShowAnnotationSettings",
				new ShowAnnotationSettingsCommand());

			ICommand hideAnnotationSettingsCommand = CommandContainer.AddCommand("Trans_HideAnnotationSettings",
				new HideAnnotationSettingsCommand());

			ICommand showQueriesCommand = CommandContainer.AddCommand("Trans_ShowQueries",
				new ShowQueriesCommand());

			ICommand hideQueriesCommand = CommandContainer.AddCommand("Trans_HideQueries",
				new HideQueriesCommand());

			ICommand showViewQueriesCommand = CommandContainer.AddCommand("Trans_ShowViewQueries",
				new ShowViewQueriesCommand());

			ICommand hideViewQueriesCommand = CommandContainer.AddCommand("Trans_HideViewQueries",
				new HideViewQueriesCommand());

			ICommand showWorkspaceCommand = CommandContainer.AddCommand("Trans_ShowDeploymentSettings",
					new ShowWorkspaceCommand());

			ICommand hideWorkspaceCommand = CommandContainer.AddCommand("Trans_HideDeploymentSettings",
				new HideWorkspaceCommand());

			ICommand showTransformationInspectorCommand = CommandContainer.AddCommand("Trans_ShowTransformationInspector",
					new ShowTransformationInspectorCommand());

			ICommand hideTransformationInspectorCommand = CommandContainer.AddCommand("Trans_HideTransformationInspector",
				new HideTransformationInspectorCommand());

			ICommand showViewsCommand = CommandContainer.AddCommand("Trans_ShowViews",
				new ShowViewWindowCommand());

			ICommand hideViewsCommand = CommandContainer.AddCommand("Trans_HideViews",
				new HideViewWindowCommand());

			ICommand showFindWindowCommand = CommandContainer.AddCommand("Trans_ShowFindWindow",
				new ShowFindWindowCommand());

			ICommand showPolygonsColumnCommand = CommandContainer.AddCommand("Trans_ShowPolygonsColumn",
				new ShowPolygonColumnCommand());

			ICommand hidePolygonsColumnCommand = CommandContainer.AddCommand("Trans_HidePolygonsColumn",
				new HidePolygonColumnCommand());

			ICommand showFacesColumnCommand = CommandContainer.AddCommand("Trans_ShowFacesColumn",
				new ShowFacesColumnCommand());

			ICommand hideFacesColumnCommand = CommandContainer.AddCommand("Trans_HideFacesColumn",
				new HideFacesColumnCommand());

			ICommand showUseCountColumnCommand = CommandContainer.AddCommand("Trans_ShowUseCountColumn",
				new ShowUseCountColumnCommand());

			ICommand hideUseCountColumnCommand = CommandContainer.AddCommand("Trans_HideUseCountColumn",
				new HideUseCountColumnCommand());

			ICommand makeVisibleInAllAnimationSequencesCommand = CommandContainer.AddCommand("Trans_MakeVisibleInAllAnimationSequences",
				new MakeVisibleInAllAnimationSequences());

			ICommand makeHiddenInAllAnimationSequencesCommand = CommandContainer.AddCommand("Trans_MakeHiddenInAllAnimationSequences",
				new MakeHiddenInAllAnimationSequences());

			ICommand clearInspectionPlanCommand = CommandContainer.AddCommand("Trans_ClearInspectionPlan",
				new ClearInspectionPlanCommand());

			// The returned command is not kept, so nothing in this method binds it to a control or
			// shortcut.
			CommandContainer.AddCommand("Trans_RefreshPlugIns",
				new RefreshPlugInsCommand());

			// Both selected action ids start at -1 before any import or export action is picked.
			CommandContainer.SetVariable("SelectedImportActionId", -1);
			CommandContainer.SetVariable("SelectedExportActionId", -1);


			// Seeds the settings variable that the override binding below points at, with
			// RestructureType set to None.
			CommandContainer.SetVariable("ContextDeleteReorganizeSettings", new ReorganizeSettings()
			{
				RestructureType = RestructureType.None
			});

			// Redirects assemblyHiddenItemOperations' InspectorReorganizeSettings binding to the
			// ContextDeleteReorganizeSettings variable seeded just above.
			CommandContainer.OverrideBinding(assemblyHiddenItemOperations, "InspectorReorganizeSettings", "ContextDeleteReorganizeSettings");


			// The returned pair carries both the command and its settings, and the two are stored
			// on properties for the assembly tree's drag and drop.
			var dragDropPair = AddReorganizeCommand(RestructureType.Structured, "AssemblyTreeDragDropSettings", null,
				"Trans_DragAndDrop_Reorganize", commandBinder);

			AssemblyTreeDragDropCommand = dragDropPair.GetCommand();
			AssemblyTreeDragDropSettings = dragDropPair.GetSettings();

			// Despite the button's name, it runs the import/export report command.
			uxOpenCommandButton.Command = new CoreCommandWrapper(CommandContainer, viewImportExportReportCommand, Dispatcher);

			uxSelectAllCommandButton.Command = new CoreCommandWrapper(CommandContainer, selectAllCommand, Dispatcher);

			uxClearSelectionCommandButton.Command = new CoreCommandWrapper(CommandContainer, clearSelectionCommand, Dispatcher);

			openCommandButton.Command = new CoreCommandWrapper(CommandContainer, openProjectCommand, Dispatcher);

			uxHideHiddenEntitiesCommandButton.Command = new CoreCommandWrapper(CommandContainer, assemblyHiddenItemOperations, Dispatcher);

			refreshAllCommandButton.Command = new CoreCommandWrapper(CommandContainer, refreshCommand, Dispatcher);

			importActionViewRefreshCommandButton.Command = new CoreCommandWrapper(CommandContainer, refreshImportCommand, Dispatcher);

			exportActionViewRefreshCommandButton.Command = new CoreCommandWrapper(CommandContainer, refreshExportCommand, Dispatcher);

			importActionViewImportCommandButton.Command = new CoreCommandWrapper(CommandContainer, importFileCommand, Dispatcher);

			// This command goes to the view model rather than to a named control, so XAML bindings
			// reach it through ViewModel.
			ViewModel.AddPlugInsCommand = new CoreCommandWrapper(CommandContainer, buildCadReaderCommand, Dispatcher);

			exportActionViewExportCommandButton.Command = new CoreCommandWrapper(CommandContainer, exportFileCommand, Dispatcher);

			exportActionViewMBECommandButton.Command = new CoreCommandWrapper(CommandContainer, publishToMBECommand, Dispatcher);

			// _saveProjectCommand is a field and is not registered in this method, and both this
			// button and Ctrl+S run that same instance.
			applySettingsSettingsCommandButton.Command = new CoreCommandWrapper(CommandContainer, _saveProjectCommand, Dispatcher);

			saveCommandButton.Command = new CoreCommandWrapper(CommandContainer, saveProjectAsCommand, Dispatcher);

			newCommandButton.Command = new CoreCommandWrapper(CommandContainer, newProjectCommand, Dispatcher);

			bbDeployAutomationRecipe.Command = new CoreCommandWrapper(CommandContainer, deployAutomationRecipeCommand, Dispatcher);

			// Only the hide command is wrapped for this item, while the show/hide pair is also
			// synced to the bar item further down.
			cbEntityDefaultAnnotationSettings.Command = new CoreCommandWrapper(CommandContainer, hideAnnotationSettingsCommand, Dispatcher);

			findCommandButton.Command = new CoreCommandWrapper(CommandContainer, showFindWindowCommand, Dispatcher);

			makeOpaqueInAllAnimationSequencesCommandButton.Command = new CoreCommandWrapper(CommandContainer, makeVisibleInAllAnimationSequencesCommand, Dispatcher);

			makeTransparentInAllAnimationSequencesCommandButton.Command = new CoreCommandWrapper(CommandContainer, makeHiddenInAllAnimationSequencesCommand, Dispatcher);

			clearInspectionPlanCommandButton.Command = new CoreCommandWrapper(CommandContainer, clearInspectionPlanCommand, Dispatcher);

			// The placement-widget toggle starts checked before its command is synced.
			bv2HideShowPlacementWidgetsCommandButton.IsChecked = true;

			// This overload takes a single toggle command, unlike the show/hide pairs passed to
			// the same method below.
			SyncBarCheckItemCheckState(CommandContainer.AddCommand("Trans_TogglePlacementWidgets", new TogglePlacementWidgetsCommand()), placementWidgetsShowHideCommandButton);

			// The six axis commands are registered inline, so after this block they are reachable
			// only through their wrappers or by key in the container.
			placementWidgetAppearanceDefaultPositiveXAxisCommandButton.Command = new CoreCommandWrapper(CommandContainer, CommandContainer.AddCommand("Trans_PositiveXAxis", new PositiveXAxisCommand()), Dispatcher);

			placementWidgetAppearanceDefaultNegativeXAxisCommandButton.Command = new CoreCommandWrapper(CommandContainer, CommandContainer.AddCommand("Trans_NegativeXAxis", new NegativeXAxisCommand()), Dispatcher);

			placementWidgetAppearanceDefaultPositiveYAxisCommandButton.Command = new CoreCommandWrapper(CommandContainer, CommandContainer.AddCommand("Trans_PositiveYAxis", new PositiveYAxisCommand()), Dispatcher);

			placementWidgetAppearanceDefaultNegativeYAxisCommandButton.Command = new CoreCommandWrapper(CommandContainer, CommandContainer.AddCommand("Trans_NegativeYAxis", new NegativeYAxisCommand()), Dispatcher);

			placementWidgetAppearanceDefaultPositiveZAxisCommandButton.Command = new CoreCommandWrapper(CommandContainer, CommandContainer.AddCommand("Trans_PositiveZAxis", new PositiveZAxisCommand()), Dispatcher);

			placementWidgetAppearanceDefaultNegativeZAxisCommandButton.Command = new CoreCommandWrapper(CommandContainer, CommandContainer.AddCommand("Trans_NegativeZAxis", new NegativeZAxisCommand()), Dispatcher);

			// Each show/hide pair is kept in sync with one checkable bar item, and the first
			// argument is the show command.
			SyncBarCheckItemCheckState(showAnnotationSettingsCommand, hideAnnotationSettingsCommand, entityDefaultAnnotationSettingsShowHideCommandButton);

			SyncBarCheckItemCheckState(CommandContainer.AddCommand("Trans_ShowProductStructure", new ShowProductStructureCommand()), CommandContainer.AddCommand("Trans_HideProductStructure", new HideProductStructureCommand()), productStructureShowHideCommandButton);

			SyncBarCheckItemCheckState(CommandContainer.AddCommand("Trans_ShowDocumentStructure", new ShowDocumentStructureCommand()), CommandContainer.AddCommand("Trans_HideDocumentStructure", new HideDocumentStructureCommand()), documentStructureShowHideCommandButton);

			SyncBarCheckItemCheckState(showQueriesCommand, hideQueriesCommand, inspectionShowHideCommandButton);

			SyncBarCheckItemCheckState(showViewQueriesCommand, hideViewQueriesCommand, viewQueriesShowHideCommandButton);

			SyncBarCheckItemCheckState(CommandContainer.AddCommand("Trans_Show3D", new Show3DCommand()), CommandContainer.AddCommand("Trans_Hide3D", new Hide3DCommand()), renderViewShowHideCommandButton);

			SyncBarCheckItemCheckState(CommandContainer.AddCommand("Trans_ShowTableViewer", new ShowTableViewerCommand()), CommandContainer.AddCommand("Trans_HideTableViewer", new HideTableViewerCommand()), tableViewShowHideCommandButton);

			SyncBarCheckItemCheckState(CommandContainer.AddCommand("Trans_ShowDocumentViewer", new ShowDocumentViewerCommand()), CommandContainer.AddCommand("Trans_HideDocumentViewer", new HideDocumentViewerCommand()), documentViewShowHideCommandButton);

			SyncBarCheckItemCheckState(showWorkspaceCommand, hideWorkspaceCommand, deploymentSettingsShowHideCommandButton);

			SyncBarCheckItemCheckState(showTransformationInspectorCommand, hideTransformationInspectorCommand, transformationInspectorShowHideCommandButton);

			SyncBarCheckItemCheckState(showViewsCommand, hideViewsCommand, viewsShowHideCommandButton);

			// DumbCommand wraps a method directly, without registering it in CommandContainer, so
			// it has no key and no container state.
			ViewModel.ResetLayoutCommand = new DumbCommand(ResetToDefaultLayout);

			SyncBarCheckItemCheckState(CommandContainer.AddCommand("Trans_HideDeletedEntities", new HideDeletedEntitiesCommand()), bv2HideDeletedEntitiesCommandButton);

			SyncBarCheckItemCheckState(CommandContainer.AddCommand("Trans_HideHiddenEntities", new HideHiddenEntitiesCommand()), bv2HideHiddenEntitiesCommandButton);

			SyncBarCheckItemCheckState(CommandContainer.AddCommand("Trans_ShowAllEntities", new ShowAllEntitiesCommand()), bv2ShowAllEntitiesCommandButton);

			SyncBarCheckItemCheckState(showPolygonsColumnCommand, hidePolygonsColumnCommand, polygonsColumnShowHideCommandButton);

			SyncBarCheckItemCheckState(showFacesColumnCommand, hideFacesColumnCommand, facesColumnShowHideCommandButton);

			SyncBarCheckItemCheckState(showUseCountColumnCommand, hideUseCountColumnCommand, useCountColumnShowHideCommandButton);

			SetupAdditionalCommandButtons();

			// Despite the item's name, it closes the window through Window.Close.
			bbiDeselectCommand.Command = new DumbCommand(Close);

			makeSqlBrokerButton.Command = new DumbCommand(ShowSqlBroker);

			makeSqlStoreButton.Command = new DumbCommand(ShowSqlDataStore);

			stopSQLServicesButton.Command = new DumbCommand(ShowStopSqlServices);

			restartClientRegistrationButton.Command = new DumbCommand(ShowReregisterServices);

			supportLinkButton.Command = new DumbCommand(OpenHelpLink);

			// Shortcuts accept either a registered ICommand or a plain method, and this call
			// passes the combined gesture string "Ctrl+D or Esc" for clearing the selection.
			_keyHandler.AddKeyShortcut("Ctrl+A", selectAllCommand);

			_keyHandler.AddKeyShortcut("Ctrl+D or Esc", clearSelectionCommand);

			_keyHandler.AddKeyShortcut("Ctrl+O", openProjectCommand);

			_keyHandler.AddKeyShortcut("Ctrl+R", refreshCommand);

			_keyHandler.AddKeyShortcut("Ctrl+I", importFileCommand);

			_keyHandler.AddKeyShortcut("Ctrl+E", exportFileCommand);

			_keyHandler.AddKeyShortcut("Ctrl+S", _saveProjectCommand);

			_keyHandler.AddKeyShortcut("Ctrl+N", newProjectCommand);

			_keyHandler.AddKeyShortcut("Ctrl+F", showFindWindowCommand);

			// Camera and perspective toggles are plain methods, not container commands.
			_keyHandler.AddKeyShortcut("Ctrl+M", ToggleRenderCameraMode);

			_keyHandler.AddKeyShortcut("Ctrl+P", TogglePerspectiveMode);

			_keyHandler.AddKeyShortcut("Ctrl+T", CommandContainer.AddCommand("Trans_ApplyOpacityPreference",
				new ApplyOpacityPreferenceCommand()));

			// Looks up the placement-widget toggle by the key it was registered under earlier in
			// this method, so this line must stay after that AddCommand.
			_keyHandler.AddKeyShortcut("Ctrl+Shift+P", CommandContainer.GetCommandInstance("Trans_TogglePlacementWidgets"));

			// These shortcuts are added only when a debugger is attached at the moment bindings
			// are created.
			if (System.Diagnostics.Debugger.IsAttached)
			{
				_keyHandler.AddKeyShortcut("Alt+Shift+C", VisitAssemblyOperations);

				_keyHandler.AddKeyShortcut("Alt+Shift+I", UnleashBath);

				_keyHandler.AddKeyShortcut("Alt+Shift+O", NuclearBath);

				_keyHandler.AddKeyShortcut("Alt+Shift+S", TestCodeSections);

				_keyHandler.AddKeyShortcut("Alt+Shift+G", RunDebugShortcutG);

				_keyHandler.AddKeyShortcut("Alt+Shift+U", RunDebugShortcutU);

				_keyHandler.AddKeyShortcut("Alt+Shift+W", RunDebugShortcutW);

				_keyHandler.AddKeyShortcut("Alt+Shift+Q", FilterTreeBySearchQuery);

				_keyHandler.AddKeyShortcut("Alt+Shift+H", SetupHtmlViewerDebugging);
			}

			AddHelpMenu();

			// Runs after all commands, variables and overrides are in place.
			CommandContainer.InitializeCommands();
		}

		/// <summary>
		/// Flips Fly to Orbit and any other mode to Fly, then calls InvalidateRequerySuggested so
		/// WPF re-evaluates CanExecute on bound commands and controls reflecting the mode refresh.
		/// </summary>
		private void ToggleRenderCameraMode()
		{
			RenderView.DefaultCameraMode = RenderView.DefaultCameraMode == ERenderManipulatorMode.Fly
				? ERenderManipulatorMode.Orbit
				: ERenderManipulatorMode.Fly;

			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// The foreach casts each element of the non-generic sequence to IFingerprintable, so a
		/// non-null element of another type throws InvalidCastException. Null elements are skipped.
		/// </summary>
		private void CopyItemsFingerprintToClipboard(IEnumerable p_items)
		{
			string stext = string.Empty;

			foreach (IFingerprintable fing in p_items)
			{
				if (fing != null)
				{
					// A newline goes only between entries, so ids 5 and 7 give two lines with no
					// trailing break.
					if (stext.Length > 0)
					{
						stext += Environment.NewLine;
					}
					stext += string.Format("ID={0}, FP={1}", fing.PrimaryId, fing.Fingerprint);
				}
			}

			// When no entry was written, including for an empty sequence, the clipboard is cleared
			// instead of being set to an empty string.
			if (stext.Length > 0)
			{
				System.Windows.Clipboard.SetText(stext);
			}
			else
			{
				System.Windows.Clipboard.Clear();
			}
		}

		/// <summary>
		/// Runs the stored QuerySettings expression against the current document and narrows the
		/// assembly tree to entities whose id appears in the results.
		/// </summary>
		private void FilterTreeBySearchQuery()
		{
			QueryExpression? cadSearchExpression = _appController.GetVariableFromCommandContainer<QueryExpression>("QuerySettings");
			var searcher = new ProductSearcher(AppController.CadDocument, false, false);

			var searchResults = searcher.Search(cadSearchExpression, null);
			// ToDictionary is keyed by PrimaryId, so two results with the same PrimaryId make it
			// throw ArgumentException and the tree filter is left unchanged.
			Dictionary<int, int>? uniqueIds = searchResults.ToDictionary(p => p.PrimaryId, p => (int)p.TypeOfEntity);

			// The lambda captures this dictionary, so the filter reflects the search as it was run
			// here until another filter replaces it.
			AssemblyTreeControl.TreeVisibilityFilter = treeObject => uniqueIds.ContainsKey(treeObject.EntityId);
		}

		/// <summary>
		/// Prompts for comma-separated ids and selects the first solution each one evaluates to. A
		/// null response, such as a cancelled prompt, does nothing.
		/// </summary>
		private void SetupHtmlViewerDebugging()
		{
			string? response = UserInputService.GetNewName("Enter comma-separated ids to select.", "ids:", "", null);

			if (response != null)
			{
				try
				{
					var cadDocument = AppController.CadDocument;
					// Input " 12, x,34," splits to " 12", " x", "34", trims them, drops "x"
					// because int.TryParse rejects it, and evaluates "12" and "34" as strings. Ids
					// whose evaluation returns an empty list are dropped.
					Selection.MakeCurrentSelection(response.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(p => p.Trim()).Where(p => int.TryParse(p,
						out _)).Select(p => cadDocument.Solutions.EvaluateSolutions(p))
						.Where(p => p.Count > 0).Select(p => p.First()).ToArray());
				}
				catch (FormatException)
				{
					// Format and overflow exceptions are only written to the console, while any
					// other exception type still propagates.
					Console.WriteLine("FormatException in call to CurrentSelection.MakeCurrentSelection");
				}
				catch (OverflowException)
				{
					 Console.WriteLine("OverflowException in call to CurrentSelection.MakeCurrentSelection");
				}
			}
		}

		/// <summary>
		/// Builds one help menu item per PDF in the install's Help folder, and a missing registry
		/// key means no items are added.
		/// </summary>
		private void AddHelpMenu()
		{
			RegistryKey? key = Registry.LocalMachine.OpenSubKey("Software\\Selmevex\\Core4.0\\CoreWorkstation");
			if (key == null) return;

			// PATH is joined to "Help" with no separator, so "C:\App\" gives "C:\App\Help" and a
			// value without a trailing separator gives a sibling path instead.
			var pathKeyValue = (string)key.GetValue("PATH");
			string? helpPath = pathKeyValue + "Help";
			key.Close();
			if (System.IO.Directory.Exists(helpPath))
			{
				// Only the top level of the folder is listed, in whatever order Directory.GetFiles
				// returns.
				string[]? files = System.IO.Directory.GetFiles(helpPath);

				for (var i = 0; i < files.Length; i++)
				{
					// Copying the path into a per-iteration local gives each menu lambda its own
					// file; capturing i would leave every item reading files[files.Length] after
					// the loop ends.
					var capture = files[i];
					// The extension test ignores case, so ".pdf" and ".PDF" both match.
					if (string.Compare(System.IO.Path.GetExtension(capture), ".PDF", StringComparison.OrdinalIgnoreCase) == 0)
					{
						string name = System.IO.Path.GetFileNameWithoutExtension(capture);
						ms_HelpMenuBar.Items.Add(new BarButtonItem() { 
							Content = name, 
							Command = new DumbCommand(() =>
							{
								// The file is read when the item is clicked, not when the menu is
								// built, so a file removed in between throws at click time. The
								// viewer is owned by this window.
								PdfViewer viewer = new(File.ReadAllBytes(capture), true) { Owner = this };
								viewer.Show();
							}) 
						});
					}
				}
			}
		}

		/// <summary>
		/// Opens the support page in the default browser, and any failure to start the process
		/// shows an error message instead of propagating.
		/// </summary>
		private void OpenHelpLink()
		{
			UriBuilder builder = new()
			{
				Scheme = Uri.UriSchemeHttps,
				Host = "www.selmevex.com",
				Path = "support"
			};

			try
			{
				Process.Start(builder.Uri.ToString());
			}
			catch (Exception)
			{
				UserInputService.ShowErrorMessage("Sorry, we're unable to launch your web browser.\r\n\r\n" +
					"Please file a support ticket by going to https://www.selmevex.com/support in your web browser.\r\n");
			}
		}
	}
}
