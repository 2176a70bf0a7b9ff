using Selmevex.Core.Auditing.Hook;
using Selmevex.Core.Auditing.Implementation;
using Selmevex.Core.Auditing.Interfaces;
using Selmevex.Core.Component.Service.Interfaces;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Implementation.Cef3Interop;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Component.UI.Implementation.DataObjects.Events;
using Selmevex.Core.Component.UI.Interfaces.DataObjects.Events;
using Selmevex.Core.Component.UI.Interfaces.DataObjects.Executors;
using Selmevex.Core.Compositors.Cef.Implementation;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjects;
using Selmevex.Core.Framework.DynamicObjects.Commands;
using Selmevex.Core.Framework.DynamicObjects.DataObjectSets;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Utility.Callbacks;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.InteropFormat.Hvf.Implementation;
using Selmevex.Core.License;
using Selmevex.Core.License.Interfaces.Enumerations;
using Selmevex.Core.Operations.Implementation;
using Selmevex.Core.PersistenceModel.VBSerializedObjectModel;
using Selmevex.Core.SessionData.Implementation;
using Selmevex.Core.SessionData.Interop;
using Selmevex.Core.Utility.Interop;
using Selmevex.Core.Workstation.Enumerations;
using Selmevex.Core.Workstation.Configuration;
using Selmevex.Core.Workstation.Interop;
using Selmevex.Core.Workstation.ViewModel;
using Selmevex.Core.Workstation.WebInterop;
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
using Selmevex.Core.Resources;
using DevExpress.Xpf.Docking.VisualElements;
using CefSharp.Wpf;
using Selmevex.Core.Component.Application.Implementation.Interop;
using Selmevex.Core.Untainted;
using System.Windows.Controls;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces.DataObjects.Actions;
using Selmevex.Core.Component.Application.Implementation.DataObjects.Commands;
using System.Windows.Forms;
using Selmevex.Core.Workstation.Preferences;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using DockLayoutManager = DevExpress.Xpf.Docking.DockLayoutManager;
using DockingContainer = DevExpress.Xpf.Docking.DockingContainer;
using MessageBox = System.Windows.MessageBox;
using ICommand = Selmevex.Core.Framework.CommandSets.ICommand;
using WPFTreeListView;
using TreeList = WPFTreeListView.TreeListView;
using TreeListColumn = WPFTreeListView.TreeListViewColumn;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Bars;
using Selmevex.Core.Workstation.Preferences.DataObjects;
using Selmevex.Core.Workstation.LegacyCommands;
using Selmevex.Core.Component.UI.Configuration;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Documents.PlugIns;
using CefSharp.Wpf.HwndHost;
using Selmevex.Core.Workstation.WebInterop.Variables;
using Selmevex.Core.Operations.SharePoint.Hooks.CloudProjectOperations.Installers;
using Selmevex.Core.Component.Service.Implementation.DataObjects;
using Selmevex.Core.Component.Service.Implementation.Sql;
using System.Windows.Shapes;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Application.DataObjectModel;
using Selmevex.Core.Component.Service.DataObjectModel;
using Selmevex.Core.Component.Service.Interfaces.Enumerations;
using Selmevex.Core.Component.UI.Interfaces.ViewReporting;
using Selmevex.Core.Component.Service.Interop;
using Selmevex.Core.Framework.Preferences.Session.Implementation;
using Selmevex.Core.Framework.DataTypes;
using DevExpress.Xpf.Docking.Base;
using Selmevex.Core.Framework.Rendering.Scene;
using Selmevex.Core.Framework.Rendering.Scene.Utility;
using Selmevex.Core.AssemblyAnalysis.Datums;


namespace Selmevex.Core.Workstation
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, ICoreWindowManager
	{
		/// <summary>
		/// Registers every workstation command with the command operation, binds the ribbon buttons
		/// and keyboard shortcuts to them, and then initializes the commands. Any command looked up
		/// by name must be added earlier in this method than the lookup.
		/// </summary>
		private void F()
		{
			// The binder needs the tree viewer and the shortcut manager, so both must exist before
			// this method runs.
			CommandBinderWpf commandBinder = new CommandBinderWpf(GetCommandOperation(), m_HtmlTreeViewer, m_shortcutManager);
			// Sets the variable to a typed null so that it exists with the DeleteSettings type
			// before any command reads it.
			GetCommandOperation().SetVariable("NoDeleteSettings", (DeleteSettings)(null));

			ICommand viewImportExportReportCommand = GetCommandOperation().AddCommand("Trans_ViewImportExportReports",
				new ViewImportExportReportsCommand());

			ICommand selectAllCommand = GetCommandOperation().AddCommand("Trans_SelectAll",
				new SelectAllCommand());

			ICommand clearSelectionCommand = GetCommandOperation().AddCommand("Trans_ClearSelection",
				new ClearSelectionCommand());

			ICommand openProjectCommand = GetCommandOperation().AddCommand("Trans_OpenProject",
				new OpenProjectCommand());


			ICommand refreshCommand = GetCommandOperation().AddCommand("Trans_RefreshAll",
				new RefreshAllCommand());

			ICommand refreshImportCommand = GetCommandOperation().AddCommand("Trans_RefreshImport",
				new RefreshImportCommand());

			ICommand refreshExportCommand = GetCommandOperation().AddCommand("Trans_RefreshExport",
				new RefreshExportCommand());

			ICommand importFileCommand = GetCommandOperation().AddCommand("Trans_ImportFile",
				new ImportFileCommand());

			ICommand buildCadReaderCommand = GetCommandOperation().AddCommand("Trans_AddPlugIns",
				new AddPlugInsCommand());

			ICommand exportFileCommand = GetCommandOperation().AddCommand("Trans_ExportFile",
				new ExportFileCommand());

			ICommand publishToMBECommand = GetCommandOperation().AddCommand("Trans_ExportToMBEWeb",
				new PublishToMBEWebCommand());

			ICommand saveProjectAsCommand = GetCommandOperation().AddCommand("Trans_SaveProjectAs",
				new SaveProjectAsCommand());

			ICommand newProjectCommand = GetCommandOperation().AddCommand("Trans_NewProject",
				new NewProjectCommand());

			ICommand deployAutomationRecipeCommand = GetCommandOperation().AddCommand("Trans_DeployAutomationRecipe",
				new DeployAutomationRecipeCommand());

			ICommand showAnnotationSettingsCommand = GetCommandOperation().AddCommand("Trans_ShowAnnotationSettings",
				new ShowAnnotationSettingsCommand());

			ICommand hideAnnotationSettingsCommand = GetCommandOperation().AddCommand("Trans_HideAnnotationSettings",
				new HideAnnotationSettingsCommand());

			ICommand showQueriesCommand = GetCommandOperation().AddCommand("Trans_ShowQueries",
				new ShowQueriesCommand());

			ICommand hideQueriesCommand = GetCommandOperation().AddCommand("Trans_HideQueries",
				new HideQueriesCommand());

			ICommand showViewQueriesCommand = GetCommandOperation().AddCommand("Trans_ShowViewQueries",
				new ShowViewQueriesCommand());

			ICommand hideViewQueriesCommand = GetCommandOperation().AddCommand("Trans_HideViewQueries",
				new HideViewQueriesCommand());

			ICommand showWorkspaceCommand = GetCommandOperation().AddCommand("Trans_ShowDeploymentSettings",
					new ShowWorkspaceCommand());

			ICommand hideWorkspaceCommand = GetCommandOperation().AddCommand("Trans_HideDeploymentSettings",
				new HideWorkspaceCommand());

			ICommand showTransformationInspectorCommand = GetCommandOperation().AddCommand("Trans_ShowTransformationInspector",
					new ShowTransformationInspectorCommand());

			ICommand hideTransformationInspectorCommand = GetCommandOperation().AddCommand("Trans_HideTransformationInspector",
				new HideTransformationInspectorCommand());

			ICommand showViewsCommand = GetCommandOperation().AddCommand("Trans_ShowViews",
				new ShowViewWindowCommand());

			ICommand hideViewsCommand = GetCommandOperation().AddCommand("Trans_HideViews",
				new HideViewWindowCommand());

			ICommand showFindWindowCommand = GetCommandOperation().AddCommand("Trans_ShowFindWindow",
				new ShowFindWindowCommand());

			ICommand showPolygonsColumnCommand = GetCommandOperation().AddCommand("Trans_ShowPolygonsColumn",
				new ShowPolygonColumnCommand());

			ICommand hidePolygonsColumnCommand = GetCommandOperation().AddCommand("Trans_HidePolygonsColumn",
				new HidePolygonColumnCommand());

			ICommand showFacesColumnCommand = GetCommandOperation().AddCommand("Trans_ShowFacesColumn",
				new ShowFacesColumnCommand());

			ICommand hideFacesColumnCommand = GetCommandOperation().AddCommand("Trans_HideFacesColumn",
				new HideFacesColumnCommand());

			ICommand showUseCountColumnCommand = GetCommandOperation().AddCommand("Trans_ShowUseCountColumn",
				new ShowUseCountColumnCommand());

			ICommand hideUseCountColumnCommand = GetCommandOperation().AddCommand("Trans_HideUseCountColumn",
				new HideUseCountColumnCommand());

			ICommand makeVisibleInAllAnimationSequencesCommand = GetCommandOperation().AddCommand("Trans_MakeVisibleInAllAnimationSequences",
				new MakeVisibleInAllAnimationSequences());

			ICommand makeHiddenInAllAnimationSequencesCommand = GetCommandOperation().AddCommand("Trans_MakeHiddenInAllAnimationSequences",
				new MakeHiddenInAllAnimationSequences());

			ICommand clearInspectionPlanCommand = GetCommandOperation().AddCommand("Trans_ClearInspectionPlan",
				new ClearInspectionPlanCommand());

			GetCommandOperation().AddCommand("Trans_RefreshPlugIns",
				new RefreshPlugInsCommand());

			// -1 means that no import or export action is selected yet.
			GetCommandOperation().SetVariable("SelectedImportActionId", -1);
			GetCommandOperation().SetVariable("SelectedExportActionId", -1);


			// Context-menu deletes default to no restructuring.
			GetCommandOperation().SetVariable("ContextDeleteReorganizeSettings", new ReorganizeSettings()
			{
				RestructureType = RestructureType.None
			});

			// The hidden-item operations read their reorganize settings from the context-delete
			// variable set just above, so that variable must already exist here.
			GetCommandOperation().OverrideBinding(assemblyHiddenItemOperations, "InspectorReorganizeSettings", "ContextDeleteReorganizeSettings");


			// The drag-and-drop command and its settings come from one pair so that both share the
			// Structured restructure type.
			var dragDropPair = MakeCommandPair(RestructureType.Structured, "AssemblyTreeDragDropSettings", null,
				"Trans_DragAndDrop_Reorganize", commandBinder);

			AssemblyTreeDragDropCommand = dragDropPair.GetCommand();
			AssemblyTreeDragDropSettings = dragDropPair.GetSettings();

			// Each wrapper carries the Dispatcher so that the core command can be marshalled onto
			// the UI thread.
			uxOpenCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), viewImportExportReportCommand, Dispatcher);

			uxSelectAllCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), selectAllCommand, Dispatcher);

			uxClearSelectionCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), clearSelectionCommand, Dispatcher);

			openCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), openProjectCommand, Dispatcher);

			uxHideHiddenEntitiesCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), assemblyHiddenItemOperations, Dispatcher);

			refreshAllCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), refreshCommand, Dispatcher);

			importActionViewRefreshCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), refreshImportCommand, Dispatcher);

			exportActionViewRefreshCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), refreshExportCommand, Dispatcher);

			importActionViewImportCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), importFileCommand, Dispatcher);

			ViewModel.AddPlugInsCommand = new CoreCommandWrapper(GetCommandOperation(), buildCadReaderCommand, Dispatcher);

			exportActionViewExportCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), exportFileCommand, Dispatcher);

			exportActionViewMBECommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), publishToMBECommand, Dispatcher);

			applySettingsSettingsCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), m_applyProjectSettingsCommand, Dispatcher);

			saveCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), saveProjectAsCommand, Dispatcher);

			newCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), newProjectCommand, Dispatcher);

			bbDeployAutomationRecipe.Command = new CoreCommandWrapper(GetCommandOperation(), deployAutomationRecipeCommand, Dispatcher);

			cbEntityDefaultAnnotationSettings.Command = new CoreCommandWrapper(GetCommandOperation(), hideEntityDefaultAnnotationSettingsCommand, Dispatcher);

			findCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), showFindWindowCommand, Dispatcher);

			makeOpaqueInAllAnimationSequencesCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), makeVisibleInAllAnimationSequencesCommand, Dispatcher);

			makeTransparentInAllAnimationSequencesCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), makeHiddenInAllAnimationSequencesCommand, Dispatcher);

			clearInspectionPlanCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), clearInspectionPlanCommand, Dispatcher);

			// The button starts checked, before its toggle command is attached.
			bv2HideShowPlacementWidgetsCommandButton.IsChecked = true;

			// The toggle command is added here and looked up by name further down for
			// Ctrl+Shift+P, so it must stay above that shortcut.
			MakeCoreCommandInstance(GetCommandOperation().AddCommand("Trans_TogglePlacementWidgets", new TogglePlacementWidgetsCommand()), placementWidgetsShowHideCommandButton);

			placementWidgetAppearanceDefaultPositiveXAxisCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), GetCommandOperation().AddCommand("Trans_PositiveXAxis", new PositiveXAxisCommand()), Dispatcher);

			placementWidgetAppearanceDefaultNegativeXAxisCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), GetCommandOperation().AddCommand("Trans_NegativeXAxis", new NegativeXAxisCommand()), Dispatcher);

			placementWidgetAppearanceDefaultPositiveYAxisCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), GetCommandOperation().AddCommand("Trans_PositiveYAxis", new PositiveYAxisCommand()), Dispatcher);

			placementWidgetAppearanceDefaultNegativeYAxisCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), GetCommandOperation().AddCommand("Trans_NegativeYAxis", new NegativeYAxisCommand()), Dispatcher);

			placementWidgetAppearanceDefaultPositiveZAxisCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), GetCommandOperation().AddCommand("Trans_PositiveZAxis", new PositiveZAxisCommand()), Dispatcher);

			placementWidgetAppearanceDefaultNegativeZAxisCommandButton.Command = new CoreCommandWrapper(GetCommandOperation(), GetCommandOperation().AddCommand("Trans_NegativeZAxis", new NegativeZAxisCommand()), Dispatcher);

			// Show/hide pairs share one button, which runs whichever of the two commands matches
			// its state.
			MakeCoreCommandInstance(showAnnotationSettingsCommand, hideAnnotationSettingsCommand, entityDefaultAnnotationSettingsShowHideCommandButton);

			MakeCoreCommandInstance(GetCommandOperation().AddCommand("Trans_ShowProductStructure", new ShowProductStructureCommand()), GetCommandOperation().AddCommand("Trans_HideProductStructure", new HideProductStructureCommand()), productStructureShowHideCommandButton);

			MakeCoreCommandInstance(GetCommandOperation().AddCommand("Trans_ShowDocumentStructure", new ShowDocumentStructureCommand()), GetCommandOperation().AddCommand("Trans_HideDocumentStructure", new HideDocumentStructureCommand()), documentStructureShowHideCommandButton);

			MakeCoreCommandInstance(showQueriesCommand, hideQueriesCommand, inspectionShowHideCommandButton);

			MakeCoreCommandInstance(showViewQueriesCommand, hideViewQueriesCommand, viewQueriesShowHideCommandButton);

			MakeCoreCommandInstance(GetCommandOperation().AddCommand("Trans_Show3D", new Show3DCommand()), GetCommandOperation().AddCommand("Trans_Hide3D", new Hide3DCommand()), renderViewShowHideCommandButton);

			MakeCoreCommandInstance(GetCommandOperation().AddCommand("Trans_ShowTableViewer", new ShowTableViewerCommand()), GetCommandOperation().AddCommand("Trans_HideTableViewer", new HideTableViewerCommand()), tableViewShowHideCommandButton);

			MakeCoreCommandInstance(GetCommandOperation().AddCommand("Trans_ShowDocumentViewer", new ShowDocumentViewerCommand()), GetCommandOperation().AddCommand("Trans_HideDocumentViewer", new HideDocumentViewerCommand()), documentViewShowHideCommandButton);

			MakeCoreCommandInstance(showWorkspaceCommand, hideWorkspaceCommand, deploymentSettingsShowHideCommandButton);

			MakeCoreCommandInstance(showTransformationInspectorCommand, hideTransformationInspectorCommand, transformationInspectorShowHideCommandButton);

			MakeCoreCommandInstance(showViewsCommand, hideViewsCommand, viewsShowHideCommandButton);

			ViewModel.ResetLayoutCommand = new DumbCommand(ResetLayout);

			MakeCoreCommandInstance(GetCommandOperation().AddCommand("Trans_HideDeletedEntities", new HideDeletedEntitiesCommand()), bv2HideDeletedEntitiesCommandButton);

			MakeCoreCommandInstance(GetCommandOperation().AddCommand("Trans_HideHiddenEntities", new HideHiddenEntitiesCommand()), bv2HideHiddenEntitiesCommandButton);

			MakeCoreCommandInstance(GetCommandOperation().AddCommand("Trans_ShowAllEntities", new ShowAllEntitiesCommand()), bv2ShowAllEntitiesCommandButton);

			MakeCoreCommandInstance(showPolygonsColumnCommand, hidePolygonsColumnCommand, polygonsColumnShowHideCommandButton);

			MakeCoreCommandInstance(showFacesColumnCommand, hideFacesColumnCommand, facesColumnShowHideCommandButton);

			MakeCoreCommandInstance(showUseCountColumnCommand, hideUseCountColumnCommand, useCountColumnShowHideCommandButton);

			// Additional buttons are set up after all the named commands above are registered.
			SetupAdditionalCommandButtons();

			bbiDeselectCommand.Command = new DumbCommand(Close);

			makeSqlBrokerButton.Command = new DumbCommand(ShowSqlDataStore);

			makeSqlStoreButton.Command = new DumbCommand(ShowSqlBroker);

			stopSQLServicesButton.Command = new DumbCommand(ShowStopSqlServices);

			restartClientRegistrationButton.Command = new DumbCommand(ShowReregisterServices);

			supportLinkButton.Command = new DumbCommand(OpenHelpLink);

			// Shortcut strings are passed to the shortcut manager exactly as written, including
			// the combined "Ctrl+D or Esc" form.
			m_shortcutManager.AddKeyShortcut("Ctrl+A", selectAllCommand);

			m_shortcutManager.AddKeyShortcut("Ctrl+D or Esc", clearSelectionCommand);

			m_shortcutManager.AddKeyShortcut("Ctrl+O", openProjectCommand);

			m_shortcutManager.AddKeyShortcut("Ctrl+R", refreshCommand);

			m_shortcutManager.AddKeyShortcut("Ctrl+I", importFileCommand);

			m_shortcutManager.AddKeyShortcut("Ctrl+E", exportFileCommand);

			m_shortcutManager.AddKeyShortcut("Ctrl+S", m_applyProjectSettingsCommand);

			m_shortcutManager.AddKeyShortcut("Ctrl+N", newProjectCommand);

			m_shortcutManager.AddKeyShortcut("Ctrl+F", showFindWindowCommand);

			// Some shortcuts call window methods directly instead of registered commands.
			m_shortcutManager.AddKeyShortcut("Ctrl+M", ToggleRenderCameraMode);

			m_shortcutManager.AddKeyShortcut("Ctrl+P", TogglePerspectiveMode);

			m_shortcutManager.AddKeyShortcut("Ctrl+T", GetCommandOperation().AddCommand("Trans_ApplyOpacityPreference",
				new ApplyOpacityPreferenceCommand()));

			// The command is fetched by name, so it depends on the registration of
			// "Trans_TogglePlacementWidgets" above.
			m_shortcutManager.AddKeyShortcut("Ctrl+Shift+P", GetCommandOperation().GetCommandInstance("Trans_TogglePlacementWidgets"));

			// These shortcuts exist only when a debugger is attached at the time this method runs.
			if (System.Diagnostics.Debugger.IsAttached)
			{
				m_shortcutManager.AddKeyShortcut("Alt+Shift+C", VisitAssemblyOperations);

				m_shortcutManager.AddKeyShortcut("Alt+Shift+I", UnleashBath);

				m_shortcutManager.AddKeyShortcut("Alt+Shift+O", NuclearBath);

				m_shortcutManager.AddKeyShortcut("Alt+Shift+S", TestCodeSections);

				m_shortcutManager.AddKeyShortcut("Alt+Shift+G", RunDebugShortcutG);

				m_shortcutManager.AddKeyShortcut("Alt+Shift+U", RunDebugShortcutU);

				m_shortcutManager.AddKeyShortcut("Alt+Shift+W", RunDebugShortcutW);

				m_shortcutManager.AddKeyShortcut("Alt+Shift+Q", FilterTreeBySearchQuery);

				m_shortcutManager.AddKeyShortcut("Alt+Shift+H", SetupHtmlViewerDebugging);
			}

			// The help menu is built from the installed PDFs before the commands are initialized.
			AddHelpMenu();

			// This call must stay last so that every command, variable and binding above is in
			// place when initialization runs.
			GetCommandOperation().InitializeCommands();
		}

		private void ToggleRenderCameraMode()
		{
			// The two camera modes are toggled: Fly becomes Orbit, and any other mode becomes Fly.
			RenderView.DefaultCameraMode = RenderView.DefaultCameraMode == ERenderManipulatorMode.Fly
				? ERenderManipulatorMode.Orbit
				: ERenderManipulatorMode.Fly;

			// Button enabled states depend on the camera mode, so WPF is asked to re-query
			// CanExecute right away instead of waiting for the next input event.
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Builds one "ID=..., FP=..." line per fingerprintable item, joined by newlines with no
		/// trailing newline. Null entries are skipped, and a non-fingerprintable item makes the
		/// cast in the foreach throw.
		/// </summary>
		private void CopyItemsFingerprintToClipboard(IEnumerable p_items)
		{
			string stext = string.Empty;

			foreach (IFingerprintable fing in p_items)
			{
				if (fing != null)
				{
					if (stext.Length > 0)
					{
						stext += Environment.NewLine;
					}
					stext += string.Format("ID={0}, FP={1}", fing.PrimaryId, fing.Fingerprint);
				}
			}

			// If no item produced text, the clipboard is cleared so that stale content is not left
			// behind.
			if (stext.Length > 0)
			{
				System.Windows.Clipboard.SetText(stext);
			}
			else
			{
				System.Windows.Clipboard.Clear();
			}
		}

		private void FilterTreeBySearchQuery()
		{
			// The saved "QuerySettings" variable may be null; it is passed to Search as it is.
			QueryExpression? cadSearchExpression = m_commandContainer.GetVariableFromCommandContainer<QueryExpression>("QuerySettings");
			var searcher = new ProductSearcher(AppController.CadDocument, false, false);

			var searchResults = searcher.Search(cadSearchExpression, null);
			// Results are keyed by PrimaryId, so ToDictionary throws if the search returns two
			// results with the same id.
			Dictionary<int, int>? uniqueIds = searchResults.ToDictionary(p => p.PrimaryId, p => p.EntityType);

			// The filter keeps only tree rows whose integer id appeared in the search results; an
			// empty result hides every row.
			m_HtmlTreeViewer.TreeVisibilityFilter = treeObject => uniqueIds.ContainsKey(treeObject.IdAsInt);
		}

		private void SetupHtmlViewerDebugging()
		{
			// A null response means the prompt was cancelled, and nothing is selected.
			string? response = UserInputService.GetNewName("Enter comma-separated ids to select.", "ids:", "", null);

			if (response != null)
			{
				try
				{
					var cadDocument = GetCadDocument();
					// Ids that are not integers are dropped silently, and ids that resolve to no
					// solution are skipped; for "12, x, ,40" only "12" and "40" are evaluated, and
					// from each the first solution is taken.
					GetCurrentSelection().MakeCurrentSelection(response.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(p => p.Trim()).Where(p => int.TryParse(p,
						out _)).Select(p => cadDocument.Solutions.EvaluateSolutions(p))
						.Where(p => p.Count > 0).Select(p => p.First()).ToArray());
				}
				catch (FormatException)
				{
					// Parse failures are reported to the console only, and the current selection
					// is left as it was.
					Console.WriteLine("FormatException in call to CurrentSelection.MakeCurrentSelection");
				}
				catch (OverflowException)
				{
					 Console.WriteLine("OverflowException in call to CurrentSelection.MakeCurrentSelection");
				}
			}
		}

		private void AddHelpMenu()
		{
			RegistryKey? key = Registry.LocalMachine.OpenSubKey("Software\\Selmevex\\Core4.0\\CoreWorkstation");
			// With no registry key present the help menu keeps only its static items; this is not
			// treated as an error.
			if (key == null) return;

			var pathKeyValue = (string)key.GetValue("PATH");
			// The folder name is appended directly to the registry value with no separator, so
			// PATH must end with a directory separator for the Help folder to be found.
			string? helpPath = pathKeyValue + "Help";
			// The key is closed before the directory scan, so nothing after this line may read
			// from it.
			key.Close();
			if (System.IO.Directory.Exists(helpPath))
			{
				string[]? files = System.IO.Directory.GetFiles(helpPath);

				for (var i = 0; i < files.Length; i++)
				{
					// Each iteration copies the path into its own local so that every help
					// button's lambda keeps the file it was built for, not whatever the loop
					// reaches last.
					var capture = files[i];
					// Only files whose extension is .pdf in any letter case get a menu entry;
					// other files in the Help folder are ignored.
					if (string.Compare(System.IO.Path.GetExtension(capture), ".PDF", StringComparison.OrdinalIgnoreCase) == 0)
					{
						string name = System.IO.Path.GetFileNameWithoutExtension(capture);
						ms_HelpMenuBar.Items.Add(new BarButtonItem() { 
							Content = name, 
							Command = new DumbCommand(() =>
							{
								// The PDF bytes are read when the button is clicked, not when the
								// menu is built, so a file removed after startup fails only at
								// click time.
								PdfViewer viewer = new(File.ReadAllBytes(capture), true) { Owner = this };
								viewer.Show();
							}) 
						});
					}
				}
			}
		}

		private void OpenHelpLink()
		{
			// The URI is assembled from parts so the scheme is always HTTPS.
			UriBuilder builder = new()
			{
				Scheme = Uri.UriSchemeHttps,
				Host = "www.selmevex.com",
				Path = "support"
			};

			try
			{
				// The default browser is started through shell execution of the URL. Any failure
				// is shown to the user as a message, not thrown.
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
