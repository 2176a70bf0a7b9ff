/*
 * Keeps the workspace panel's lists of imports, attribute sources, plug-in actions and exports in
 * step with the script document and CAD product, and drives the 3D, document and table viewers
 * from what the user clicks or selects. Each relevant command, path edit or item change clears
 * both lists and rebuilds them from the script's commands. While rebuilding it reselects a newly
 * added import and refills the viewers for whatever item they were showing. Item actions from the
 * view model go through a strategy chosen by the item's command arguments. Most edits mark the
 * project unsaved before the rebuild. With auto refresh on, file watchers on export outputs
 * refresh and reopen their item on the UI thread, under a lock shared with the Refresh handler.
 */
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Selmevex.Core.Workstation.Controllers
{
	public class WorkspaceController
	{
		/// <summary>
		/// Tested against the integer value of each added selection's entity type. Any type that
		/// shares a set bit with this mask switches the display to the 3D view.
		/// </summary>
		private const int Show3DEntityTypesMask = 68170762;

		private readonly WorkspaceControl view;
		private readonly ICadBaseController appController;
		private readonly IUserInputService userInputService;
		private readonly IBasicSelection selection;
		private readonly MainWindowViewModel mainWindowViewModel;
		private readonly IFormat[] allFormats;
		private readonly ICadFileFormat[] cadFormats;
		/// <summary>
		/// Backing field for AutoRefreshExports. Setting the property also tears down and rebuilds
		/// the file watchers.
		/// </summary>
		private bool mAutoRefreshExports;
		private readonly WorkspaceViewModel viewModel = new WorkspaceViewModel();
		/// <summary>
		/// Keyed by action id. True once the user has clicked the "show all" dummy sub item, so
		/// later rebuilds list every sub item of that action instead of the first five. It survives
		/// rebuilds and is cleared only by NewProject and OpenProject.
		/// </summary>
		private readonly Dictionary<int, bool> mParentSizedControlState = new Dictionary<int, bool>();
		/// <summary>
		/// Watchers for the current export files. The whole list is replaced each time
		/// AutoRefreshExports is assigned.
		/// </summary>
		private readonly List<FileSystemWatcher> mFileSystemWatchers = new List<FileSystemWatcher>();
		/// <summary>
		/// Time of the last watcher-triggered refresh for each export item. Change events arriving
		/// within five seconds of it are ignored.
		/// </summary>
		private readonly Dictionary<WorkspaceItem, DateTime> mCountOfRecentChanges = new Dictionary<WorkspaceItem, DateTime>();
		/// <summary>
		/// Held by Item_RefreshItem and by every file watcher callback, so a manual refresh and a
		/// watcher refresh never run their body at the same time.
		/// </summary>
		private readonly object _workspace_ShowWorkspaceAttributesLock = new object();

		/// <summary>
		/// The clipboard writer and the attribute host factory get defaults here but are public
		/// settable properties, so callers can replace them after construction. The view model is
		/// handed to the view only at the end, once every callback and command on it has been
		/// assigned.
		/// </summary>
		public WorkspaceController(WorkspaceControl view, ICadBaseController appController, IUserInputService userInputService, IBasicSelection selection, MainWindowViewModel mainWindowViewModel)
		{
			SetClipboardText = Clipboard.SetText;

			this.view = view;
			this.appController = appController;
			this.userInputService = userInputService;
			this.selection = selection;
			selection.SelectionChanged += Selection_SelectionChanged;

			this.mainWindowViewModel = mainWindowViewModel;

			// The format list is read once here. The ListChanged handler still queries the factory
			// again when it looks for a replacement format.
			allFormats = CoreToolkitFactory.Instance.GetAllFormats().ToArray();
			cadFormats = allFormats.OfType<ICadFileFormat>().ToArray();

			CreateAttributeControlHost = () => new AttributeWindow() {Title = "Workspace Attributes"};

			appController.CommandContainer.CommandExecuted += CommandContainer_CommandExecuted;
			appController.BrokeredEvent += AppController_BrokeredEvent;

			viewModel.EditSettings = Item_EditSettings;
			viewModel.RemoveItem = Item_RemoveItem;
			viewModel.OpenItem = Item_OpenItem;
			viewModel.RefreshItem = Item_RefreshItem;
			viewModel.SubItemClicked = SubItem_Clicked;
			viewModel.Browse = Item_Browse;
			viewModel.EditImportedAttributes = Item_EditImportedAttributes;
			viewModel.ChangeToAbsolutePath = ChangeToAbsolutePath;
			viewModel.ChangeToRelativePath = ChangeToRelativePath;
			viewModel.ContextMenuOpened = Item_ContextMenuOpened;

			// Imports and Exports share one handler, which tells them apart by comparing the list
			// reference.
			viewModel.Imports.ListChanged += WorkspaceItems_ListChanged;
			viewModel.Exports.ListChanged += WorkspaceItems_ListChanged;

			viewModel.CopyAttributeNameCommand = new DumbCommandWithParameter(CopyAttributeName_Command);
			viewModel.CopyMarkupForPdfCommand = new DumbCommandWithParameter(CopyMarkupForPdf_Command);
			viewModel.CopyMarkupForExcelCommand = new DumbCommandWithParameter(CopyMarkupForExcel_Command);
			viewModel.ShowWorkspaceAttributesCommand = new DumbCommand(ShowWorkspaceAttributes_Command);

			mainWindowViewModel.PropertyChanged += MainWindowViewModel_PropertyChanged;

			view.ViewModel = viewModel;
		}

		/// <summary>
		/// A CloseCad event triggers a rebuild only when its data lists RibbonCloseCad among the
		/// command types. RefreshOnlyExports triggers a rebuild only when the script has plug-in
		/// actions.
		/// </summary>
		private void AppController_BrokeredEvent(object sender, BrokeredEventArgs e)
		{
			switch (e.EventType)
			{
				case BrokeredEventType.CloseCad:
					if (e.Data is IEnumerable<ECadCommandType> commandTypes && commandTypes.Any(type => type == ECadCommandType.RibbonCloseCad))
						Workspace_ShowWorkspaceAttributes();
					break;
				case BrokeredEventType.RefreshOnlyExports:
					if (CadScriptDocument.PlugInActions.Any())
						Workspace_ShowWorkspaceAttributes();
					break;
			}
		}

		/// <summary>
		/// When the viewer's page number changes, the matching page of the displayed document
		/// becomes the current selection, so the selection follows the viewer. A missing document
		/// or page leaves the selection alone.
		/// </summary>
		private void MainWindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(MainWindowViewModel.SelectedDocumentPageNumber))
			{
				var page = appController.CadDocument?.GetDocument(mainWindowViewModel.DisplayedDocumentInfo.Id)?.GetPage(mainWindowViewModel.SelectedDocumentPageNumber);
				if (page != null)
					selection.MakeCurrentSelection(new SelectedItem(EntityType.DocumentPage, page.Id));
			}
		}

		/// <summary>
		/// Precedence matters here. If any added item matches the 3D mask, the 3D view is shown and
		/// nothing else happens, even when other added items are files or pages. Otherwise only the
		/// first added item is looked at.
		/// </summary>
		private void Selection_SelectionChanged(object sender, SelectionChangedEventArgs<ISelectedItem> e)
		{
			if (e.AddedItems.Any(item => ((int)item.TypeOfEntity & Show3DEntityTypesMask) != 0))
			{
				SelectedInstanceViewer_Show();
				return;
			}

			var selectedItem = e.AddedItems.FirstOrDefault();
			if (selectedItem == null)
				return;

			// An imported file opens in the document viewer. A page opens its containing document
			// and then moves the viewer to that page number.
			if (selectedItem.TypeOfEntity == EntityType.ImportedFile)
			{
				var doc = appController.CadDocument.GetDocument(selectedItem.EntityId);
				if (doc != null)
					Workspace_ShowDocumentViewer(true, doc, doc.ActionId);
			}
			else if (selectedItem.TypeOfEntity == EntityType.DocumentPage)
			{
				var page = appController.CadDocument.GetDocumentPage(selectedItem.EntityId);
				if (page != null)
				{
					Workspace_ShowDocumentViewer(true, page.ContainingDocument, page.ContainingDocument.ActionId);
					mainWindowViewModel.SelectedDocumentPageNumber = page.PageNumber;
				}
			}
		}

		/// <summary>
		/// Runs Trans_Show3D only when the command reports that it can execute, so an unavailable
		/// view is skipped silently.
		/// </summary>
		private void SelectedInstanceViewer_Show()
		{
			if (appController.GetCommandInstanceFromCommandContainer("Trans_Show3D").CanExecute)
				appController.CommandContainer.ExecuteCommand("Trans_Show3D", null);
		}

		#region Context Menu Item Handlers

		/// <summary>
		/// Receives every text this controller copies. It defaults to the system clipboard.
		/// </summary>
		public Action<string> SetClipboardText { get; set; }

		/// <summary>
		/// The sub item must be a WorkspaceAttributeSubItem; the cast throws for any other kind.
		/// The attribute is then looked up on the workspace object type by id.
		/// </summary>
		private IDynamicAttributeType GetAttributeFromContextMenu(object subItem)
		{
			var attributeId = ((WorkspaceAttributeSubItem) subItem).AttributeId;
			return StandardDynamicObjectTypes.WorkspaceType.GetAttribute(attributeId);
		}

		private void CopyAttributeName_Command(object subItem)
		{
			var text = GetAttributeFromContextMenu(subItem).DisplayName;
			SetClipboardText(text);
		}

		/// <summary>
		/// For an attribute displayed as Mass this yields {{{ workspace['Mass'] }}}.
		/// </summary>
		private string GetMarkupForAttribute(IDynamicAttributeType attr)
		{
			return "{{{ " + GetAttributeFunctionCall(attr) + " }}}";
		}

		private static string GetAttributeFunctionCall(IDynamicAttributeType attr)
		{
			return "workspace['" + attr.DisplayName + "']";
		}

		/// <summary>
		/// PDF markup is two lines. The header line separates cells with " | " and gives each cell
		/// a width style as a percentage rounded to one decimal. The binding line wraps each column
		/// name in a lookup on the attribute. Only its first cell gets the white-background style.
		/// The last cell of each line ends with CRLF instead of a separator.
		/// </summary>
		private void CopyMarkupForPdf_Command(object subItem)
		{
			CopyMarkupForExportFormat(subItem,
				(firstAttributeName, columnOffset, columnCount, columnText, columnWidth) =>
					columnText + " STYLE=\"width: " + Math.Round(columnWidth, 1) + "%;\"" + ((columnOffset + 1 < columnCount) ? " | " : "\r\n"),
				(attrName, columnOffset, columnCount, field) =>
				{
					string backgroundStyle = (columnOffset == 0) ? " STYLE=\"background-color: white; color: black; font-weight: normal;\"" : "";
					return "{{{ " + attrName + "['" + field + "'] }}}" + backgroundStyle + ((columnOffset + 1 < columnCount) ? " | " : "\r\n");
				});
		}

		/// <summary>
		/// Excel markup uses the same two lines separated by tabs. Each binding cell is followed by
		/// AUTOSIZE_COLUMN.
		/// </summary>
		private void CopyMarkupForExcel_Command(object subItem)
		{
			CopyMarkupForExportFormat(subItem,
				(firstAttributeName, columnOffset, columnCount, columnText, columnWidth) =>
					columnText + ((columnOffset + 1 < columnCount) ? "\t" : "\r\n"),
				(attrName, columnOffset, columnCount, field) =>
					"{{{ " + attrName + "['" + field + "'] }}}" + " AUTOSIZE_COLUMN" + ((columnOffset + 1 < columnCount) ? "\t" : "\r\n"));
		}

		/// <summary>
		/// Table-valued attributes produce a header line and a binding line through the two
		/// callbacks; any other attribute produces a single markup call. A column's width is the
		/// total text length of its cells plus its header length. For example, header "Name" with
		/// cells "ab" and "c" gives 7, and header "Qty" with cells "10" and "2" gives 6. The total
		/// is 13, so the widths come out as 53.8% and 46.2%.
		/// </summary>
		private void CopyMarkupForExportFormat(object subItem,
		                                       Func<string, int, int, string, double, string> inlinePerAttributeFunc,
		                                       Func<string, int, int, string, string> block)
		{
			var attr = GetAttributeFromContextMenu(subItem);
			var text = "";

			if (attr.DataType == typeof(DataTable))
			{
				var table = (DataTable) appController.CadProduct.Workspace.GetAttributeValue(attr.Id);
				var attrName = GetAttributeFunctionCall(attr);
				var columnCount = table.Columns.Count;

				var columnWidths = new double[columnCount];
				for (int i = 0; i < columnCount; i++)
				{
					// Null cells add nothing to the column width.
					columnWidths[i] = table.Rows.Cast<DataRow>().Sum(row => row[i]?.ToString().Length ?? 0);
					columnWidths[i] += GetColumnTextForDataTable(table.Columns[i], false).Length;
				}

				var totalWidth = columnWidths.Sum();
				// A total below one happens only when every cell and header is empty. The widths
				// are then split evenly, each being 100 / columnCount against a total of 100. A
				// table with no columns yields empty text.
				if (totalWidth < 1.0)
				{
					totalWidth = 100;
					for (int i = 0; i < columnCount; i++)
						columnWidths[i] = (totalWidth / columnCount);
				}

				for (int i = 0; i < columnCount; ++i)
				{
					var columnWidthPercentage = (columnWidths[i] / totalWidth) * 100;
					var column = table.Columns[i];
					var columnText = GetColumnTextForDataTable(column, false);
					text += inlinePerAttributeFunc(attrName, i, columnCount, columnText, columnWidthPercentage);
				}

				for (int i = 0; i < columnCount; ++i)
				{
					var column = table.Columns[i];
					var columnText = GetColumnTextForDataTable(column, true);
					text += block(attrName, i, columnCount, columnText);
				}
			}
			else
			{
				// Anything that is not a table is copied as one inline markup call.
				text = GetMarkupForAttribute(attr);
			}

			SetClipboardText(text);
		}

		/// <summary>
		/// The header form drops CR and turns LF into a space, so "Part\r\nNo" shows as "Part No".
		/// The binding form writes CR and LF as literal \r and \n escapes, so the name stays on one
		/// markup line.
		/// </summary>
		private static string GetColumnTextForDataTable(DataColumn column, bool withDataBinding)
		{
			var text = column.ColumnName;
			if (withDataBinding)
				return text.Replace("\r", "\\r").Replace("\n", "\\n");
			return text.Replace("\r", "").Replace("\n", " ");
		}

		/// <summary>
		/// Decides which of the two path-conversion menu entries is enabled. Only the first path of
		/// a multi-file string is checked. If the primary path, or the first secondary location,
		/// starts with $(projectroot), only "absolute" is offered. Otherwise "relative" is offered
		/// when the path can be made relative to the projectroot variable without an
		/// ArgumentException, and neither is offered when it cannot.
		/// </summary>
		private void Item_ContextMenuOpened(WorkspaceItem item)
		{
			var strategy = GetStrategy(item);

			string topLevelProjectRootVariable = null;

			string path = strategy.PrimaryPath;

			if (MultiFilenameHelpers.IsMultiFileEncodedString(path))
			{
				var paths = MultiFilenameHelpers.DecodeMultipleFilenames(path);
				path = paths.Count > 0 ? paths[0] : null;
			}

			var isProjectRootAbsolute = IsProjectRoot(path);

			topLevelProjectRootVariable = null;

			if (!isProjectRootAbsolute)
			{
				// The callback hands each location back as it is and only records one. It keeps
				// the first location it is given, or a later one if the earlier ones were null.
				strategy.UpdateSecondaryPaths((topLevelLocation) =>
											{
												if (topLevelProjectRootVariable == null)
												{
													topLevelProjectRootVariable = topLevelLocation;
												}

												return topLevelLocation;
											});
			}

			if (isProjectRootAbsolute || ((topLevelProjectRootVariable != null) && IsProjectRoot(topLevelProjectRootVariable)))
			{
				item.IsChangeToAbsolutePathEnabled = true;
				item.IsChangeToRelativePathEnabled = false;
			}
			else
			{
				try
				{
					// Check if we can "round trip" back to a relative path.
					RelativePathConverter.GetRelativePath(CoreToolkitFactory.Instance.PreprocessorVariables["projectroot"], path);

					item.IsChangeToAbsolutePathEnabled = false;
					item.IsChangeToRelativePathEnabled = true;
				}
				catch (ArgumentException)
				{
					item.IsChangeToAbsolutePathEnabled = false;
					item.IsChangeToRelativePathEnabled = false;
				}

				// When a secondary location exists, its round-trip result replaces the result just
				// computed for the primary path.
				if (topLevelProjectRootVariable != null)
				{
					try
					{
						// Check if we can "round trip" back to a relative path.
						RelativePathConverter.GetRelativePath(CoreToolkitFactory.Instance.PreprocessorVariables["projectroot"], topLevelProjectRootVariable);

						item.IsChangeToAbsolutePathEnabled = false;
						item.IsChangeToRelativePathEnabled = true;
					}
					catch (ArgumentException)
					{
						item.IsChangeToAbsolutePathEnabled = false;
						item.IsChangeToRelativePathEnabled = false;						
					}
				}
			}
		}

		/// <summary>
		/// Case-insensitive prefix test. "$(ProjectRoot)\a.step" gives true, and null gives false.
		/// </summary>
		private static bool IsProjectRoot(string topLevelProjectRootVariable)
		{
			return topLevelProjectRootVariable != null && topLevelProjectRootVariable.ToLowerInvariant().StartsWith("$(projectroot)");
		}

		/// <summary>
		/// Each file of a multi-file path is converted on its own and the list is re-encoded.
		/// Secondary paths are converted as well. The project is then marked unsaved and the lists
		/// are rebuilt.
		/// </summary>
		private void ChangeToRelativePath(WorkspaceItem item)
		{
			var strategy = GetStrategy(item);

			if (MultiFilenameHelpers.IsMultiFileEncodedString(strategy.PrimaryPath))
			{
				var paths = MultiFilenameHelpers.DecodeMultipleFilenames(strategy.PrimaryPath);
				for (int i = 0; i < paths.Count; ++i)
				{
					paths[i] = RelativePathHelper.GetRelativePath(paths[i]);
				}
				strategy.PrimaryPath = MultiFilenameHelpers.EncodeMultipleFilenames(paths);
			}
			else
			{
				strategy.PrimaryPath = RelativePathHelper.GetRelativePath(strategy.PrimaryPath);
			}
			strategy.UpdateSecondaryPaths(RelativePathHelper.GetRelativePath);

			MarkProjectAsDirty();
			Workspace_ShowWorkspaceAttributes();
		}

		/// <summary>
		/// A null primary path is left as it is, but the secondary paths are still converted.
		/// </summary>
		private void ChangeToAbsolutePath(WorkspaceItem item)
		{
			var strategy = GetStrategy(item);
			if (strategy.PrimaryPath != null)
			{
				if (MultiFilenameHelpers.IsMultiFileEncodedString(strategy.PrimaryPath))
				{
					var paths = MultiFilenameHelpers.DecodeMultipleFilenames(strategy.PrimaryPath);
					for (int i = 0; i < paths.Count; ++i)
					{
						paths[i] = GetAbsolutePath(paths[i]);
					}
					strategy.PrimaryPath = MultiFilenameHelpers.EncodeMultipleFilenames(paths);
				}
				else
				{
					strategy.PrimaryPath = GetAbsolutePath(strategy.PrimaryPath);
				}
			}
			strategy.UpdateSecondaryPaths(GetAbsolutePath);

			MarkProjectAsDirty();
			Workspace_ShowWorkspaceAttributes();
		}

		/// <summary>
		/// Clears the IsProjectSaved command variable so the application treats the project as
		/// having unsaved changes.
		/// </summary>
		private void MarkProjectAsDirty()
		{
			appController.CommandContainer.SetVariable("IsProjectSaved", false);
		}

		/// <summary>
		/// Reacts only to an edited FullName. A different property change, or any other kind of
		/// list change, does nothing. After an edit the project is always marked unsaved and the
		/// lists rebuilt, whether the format is known or not.
		/// </summary>
		private void WorkspaceItems_ListChanged(object bindingList, ListChangedEventArgs e)
		{
			if (e.ListChangedType == ListChangedType.ItemChanged)
			{
				// If the full file name property was changed
				if (e.PropertyDescriptor.Name == "FullName")
				{
					var workspaceItem = ((BindingList<WorkspaceItem>) bindingList)[e.NewIndex];
					var ica = (IImportExportCmdArgs) workspaceItem.CommandArgs;
					// Apply the name from the user via args
					ica.Filename = workspaceItem.FullName;
					// Resolve the expanded information using the preprocessor
					var ica2 = (IImportExportCmdArgs) ica.Preprocess(CoreToolkitFactory.Instance.PreprocessorVariables);
					// The format check runs on the preprocessed copy, so variables in the name are
					// resolved first. Any correction is written back to the original args.
					var format = CoreToolkitFactory.Instance.GetFormat(ica2.SpecifiedFormatId) as ICadFileFormat;
					// If the format is known, proceed using related methods of that format
					if (format != null)
					{
						var isImport = bindingList == viewModel.Imports;
						var isExport = bindingList == viewModel.Exports;
						// If the specified filename does not match the existing format, ask the user if we should fix it automatically
						if ((isImport && !format.CanHandleImportFile(ica2.Filename)) || (isExport && !format.CanHandleExportFile(ica2.Filename)))
						{
							var message = string.Format(
								(
									"The file '{0}' cannot be handled by the file format '{1}'.\n" +
									"Would you like to automatically correct this?"),
								Path.GetFileName(ica2.Filename),
								format.GetPopularName());
							if (userInputService.AskYesNoQuestion(message, "Fix filetype?", true))
							{
								// Find every format that claims to support this filename, and override the user to that
								var possibleFormats = CoreToolkitFactory.Instance.GetAllFormats().OfType<ICadFileFormat>();
								// The first format in factory order that accepts the file wins. If
								// none does, the format stays as it was even though the user
								// answered yes.
								var formatById = isImport
									                 ? possibleFormats.FirstOrDefault(f => f.CanHandleImportFile(ica2.Filename))
									                 : possibleFormats.FirstOrDefault(f => f.CanHandleExportFile(ica2.Filename));
								if (formatById != null)
								{
									ica.SpecifiedFormatId = formatById.Id;
								}
							}
						}
					}

					MarkProjectAsDirty();
					Workspace_ShowWorkspaceAttributes();
				}
			}
		}

		/// <summary>
		/// Edit and Remove change the script, so both mark the project unsaved. Browse only
		/// rebuilds. Open and EditImportedAttributes do neither. Each handler ignores a null item.
		/// </summary>
		private void Item_EditSettings(WorkspaceItem item)
		{
			if (item == null)
				return;

			GetStrategy(item).Edit();

			MarkProjectAsDirty();
			Workspace_ShowWorkspaceAttributes();
		}

		private void Item_RemoveItem(WorkspaceItem item)
		{
			if (item == null)
				return;

			GetStrategy(item).Remove();

			MarkProjectAsDirty();
			Workspace_ShowWorkspaceAttributes();
		}

		private void Item_OpenItem(WorkspaceItem item)
		{
			if (item == null)
				return;

			GetStrategy(item).Open();
		}

		private void Item_Browse(WorkspaceItem item)
		{
			if (item == null)
				return;

			GetStrategy(item).Browse();
			Workspace_ShowWorkspaceAttributes();
		}

		private void Item_EditImportedAttributes(WorkspaceItem item)
		{
			if (item == null)
				return;

			GetStrategy(item).EditImportedAttributes();
		}

		/// <summary>
		/// Refreshes through the item's strategy and then rebuilds the lists. This is shared by the
		/// Refresh handler and the file watcher callback.
		/// </summary>
		private void RefreshWorkspaceItem(WorkspaceItem item)
		{
			if (item == null)
				return;

			GetStrategy(item).Refresh();
			Workspace_ShowWorkspaceAttributes();
		}

		/// <summary>
		/// With no document, or one holding no data, the whole import is rerun through
		/// Trans_RefreshImport instead of refreshing this one item.
		/// </summary>
		private void Item_RefreshItem(WorkspaceItem item)
		{
			lock (_workspace_ShowWorkspaceAttributesLock)
			{
				if (appController.CadDocument == null || !appController.CadDocument.HasAnyData)
				{
					appController.CommandContainer.ExecuteCommand("Trans_RefreshImport", null);
					return;
				}

				RefreshWorkspaceItem(item);
			}
		}

		/// <summary>
		/// Selects the first sub item when there is exactly one. When expandSubItems is false, it
		/// also does so when there are more. For example, with three sub items and expandSubItems
		/// true, nothing is selected.
		/// </summary>
		private void SelectFirstSubItem(WorkspaceItem item, bool expandSubItems)
		{
			if ((item.SubItems.Count == 1) || (!expandSubItems && (item.SubItems.Count > 0)))
			{
				SubItem_Clicked(item.SubItems[0], false, false);
			}
		}

		/// <summary>
		/// Clicks from the view model always update the viewer state and change the selection.
		/// </summary>
		private void SubItem_Clicked(WorkspaceSubItem subItem)
		{
			SubItem_Clicked(subItem, true, true);
		}

		/// <summary>
		/// The dummy "show all" item marks its action as expanded and rebuilds the lists, so the
		/// next AddSubItems call has no cap. An import that occurs in the product shows the 3D view
		/// and selects its occurrences. When makeSelection is false, the current selection is kept
		/// instead. An import that is only a document opens the document viewer and selects the
		/// file. If it is neither, the selection is set to an empty list.
		/// </summary>
		private void SubItem_Clicked(WorkspaceSubItem subItem, bool updateUIFeatureState, bool makeSelection)
		{
			if (appController.CadProduct == null)
				return;

			var clearSelection = true;

			if (subItem is WorkspaceDummySubItem)
			{
				mParentSizedControlState[subItem.ActionId] = true;
				Workspace_ShowWorkspaceAttributes();
			}
			else if (subItem is WorkspaceImportSubItem importSubItem)
			{
				var instances = appController.CadProduct.GetOccurrencesForEntity(importSubItem.EntityId)
				                             .Select(instance => (ISelectedItem) new SelectedItem(instance.TypeOfEntity, instance.Id)).ToArray();

				if (instances.Any()) // The import was an assembly with instances
				{
					SelectedInstanceViewer_Show();
					if (!makeSelection)
						clearSelection = false;
				}
				else // The import was a document not instanced in the assembly
				{
					var doc = appController.CadDocument.GetDocument(importSubItem.EntityId);
					if (doc != null)
					{
						instances = new[] {(ISelectedItem) new SelectedItem(EntityType.ImportedFile, importSubItem.EntityId)};
						Workspace_ShowDocumentViewer(updateUIFeatureState, doc, doc.ActionId);
					}
				}

				if (clearSelection)
					selection.MakeCurrentSelection(instances);
			}
			else if (subItem is WorkspaceAttributeSubItem attrSubItem)
			{
				var attr = StandardDynamicObjectTypes.WorkspaceType.GetAttribute(attrSubItem.AttributeId);

				// Only a table attribute whose current value really is a DataTable goes to the
				// table viewer. Every other attribute opens the attribute editing dialog focused
				// on it.
				if (attr?.UserInterfaceWidget?.CommonWidget == CommonUiWidget.Table)
				{
					if (appController.CadProduct.Workspace.GetAttributeValue(attrSubItem.AttributeId) is DataTable dataTable)
					{
						Workspace_ShowTableViewer(updateUIFeatureState, attr, dataTable, subItem.ActionId);
						selection.Clear();
						return;
					}
				}

				ShowAttributeControlHost(attrSubItem.AttributeId);
			}
		}

		/// <summary>
		/// When updateUIFeatureState is true and the same action and attribute are already shown,
		/// the displayed info is left as it is. Passing false always reassigns it, which forces the
		/// viewer to reload.
		/// </summary>
		private void Workspace_ShowTableViewer(bool updateUIFeatureState, IDynamicAttributeType attr, DataTable table, int actionId)
		{
			if (appController.GetCommandInstanceFromCommandContainer("Trans_ShowTableViewer").CanExecute)
				appController.CommandContainer.ExecuteCommand("Trans_ShowTableViewer", null);

			if (updateUIFeatureState)
				if (actionId == mainWindowViewModel.DisplayedTableInfo?.ActionId &&
				    attr.Id == mainWindowViewModel.DisplayedTableInfo?.Id)
					return;

			mainWindowViewModel.DisplayedTableTitle = "Table Viewer:  " + attr.ShortDisplayName;
			mainWindowViewModel.DisplayedTableInfo = new DisplayedTableInfo(actionId, table, attr.Id);
		}

		/// <summary>
		/// Works like the table viewer, but the page images are built only once per document and
		/// kept on the document's CachedImageSource. Later displays reuse them until the document
		/// object is replaced.
		/// </summary>
		private void Workspace_ShowDocumentViewer(bool updateUIFeatureState, ICadDocDocument doc, int actionId)
		{
			if (appController.GetCommandInstanceFromCommandContainer("Trans_ShowDocumentViewer").CanExecute)
				appController.CommandContainer.ExecuteCommand("Trans_ShowDocumentViewer", null);

			if (updateUIFeatureState)
				if (actionId == mainWindowViewModel.DisplayedDocumentInfo?.ActionId &&
				    doc.Id == mainWindowViewModel.DisplayedDocumentInfo?.Id)
					return;

			mainWindowViewModel.DisplayedDocumentTitle = "Document Viewer:  " + doc.Name;

			if (doc.CachedImageSource == null)
			{
				var binding = new BindingList<DisplayedDocumentImageInfo>();
				binding.AddRange(doc.Pages.Select(page =>
					new DisplayedDocumentImageInfo(ImageHelpers.CreateImageSource(page.PageImageData), doc.IsTruncated)).AsParallel());
				doc.CachedImageSource = binding;
			}
			mainWindowViewModel.DisplayedDocumentInfo = new DisplayedDocumentInfo(actionId, doc.CachedImageSource, doc.Id);
		}

		/// <summary>
		/// Without a document nothing opens. Otherwise a fresh host is edited against a selection
		/// holding only the workspace entity. Changes are applied through
		/// Trans_Workspace_ApplyChangeAttributes. InvalidId means no field is preselected; any
		/// other id is focused by its string form.
		/// </summary>
		private void ShowAttributeControlHost(DynamicAttributeId activeAttributeId)
		{
			if (appController.CadDocument == null)
				return;

			var host = CreateAttributeControlHost();
			var selection = new BasicSelection {new SelectedItem(EntityType.Workspace, appController.CadDocument.Workspace.Id)};
			var ctlr = new AttributesTabController(
				selection,
				appController,
				appController.CommandContainer,
				host,
				"Trans_Workspace_ApplyChangeAttributes",
				true,
				_ => { },
				new UnfilteredObjectTypeProvider(),
				mainWindowViewModel);
			var richSelection = new RichSelection(selection, appController.CadProduct, appController.CadScriptDocument);
			ctlr.Update(richSelection);
			if (activeAttributeId != DynamicAttributeId.InvalidId)
				host.ActiveAttributeViewModel.SelectedFieldName = activeAttributeId.ToString();
			host.GetUserInput();
		}

		/// <summary>
		/// Called once for every dialog opened. It defaults to a new AttributeWindow.
		/// </summary>
		public Func<IAttributeControlHost> CreateAttributeControlHost { get; set; }

		/// <summary>
		/// A new strategy is built on every call, so no strategy state carries over between calls.
		/// Export items whose selected format is MBEWebFormat get the publishing strategy. Command
		/// arguments of any other type give null.
		/// </summary>
		private WorkspaceItemStrategy GetStrategy(WorkspaceItem item)
		{
			if (item.CommandArgs is ImportCmdArgs)
			{
				return new ImportFileStrategy(appController, item, appController.CadScriptDocument, appController.CommandContainer, userInputService, allFormats);
			}
			else if (item.CommandArgs is ExportCmdArgs)
			{
				if (item.SelectedFormat != null && item.SelectedFormat.Format.Id == FormatIds.MBEWebFormat)
				{
					return new MBEWebPublishingStrategy(appController, item, appController.CadScriptDocument, appController.CommandContainer, userInputService, allFormats);
				}
				return new ExportFileStrategy(appController, item, appController.CadScriptDocument, appController.CommandContainer, userInputService, allFormats);
			}
			else if (item.CommandArgs is IAddAttributesCmdArgs)
			{
				return new AttributeStrategy(item, appController.CadScriptDocument, appController.CommandContainer, userInputService);
			}
			else if (item.CommandArgs is IExecutePlugInCmdArgs)
			{
				return new PlugInStrategy(appController, item, appController.CadScriptDocument, appController.CommandContainer, userInputService);
			}

			return null;
		}

		#endregion

		/// <summary>
		/// NewProject and OpenProject wipe everything, including the expanded-list state and both
		/// viewers. The refresh and attribute commands keep each viewer's action id but drop its
		/// content. The rebuild then finds that action and selects its first sub item again. File
		/// and save commands only rebuild.
		/// </summary>
		private void CommandContainer_CommandExecuted(object sender, CommandExecuteEventArgs e)
		{
			switch (e.CommandName)
			{
				case "NewProject":
				case "OpenProject":
					// Clear everything related to the attributes
					viewModel.Imports.Clear();
					viewModel.Exports.Clear();
					mParentSizedControlState.Clear();
					Workspace_DoNotShowTableViewer();
					Workspace_DoNotShowDocumentViewer();
					Workspace_ShowWorkspaceAttributes();
					break;
				case "RefreshAll":
				case "RefreshImport":
				case "AddUpdateAttributesInRecipe":
				case "RemoveAttributes":
					// Clear selected document
					mainWindowViewModel.DisplayedDocumentInfo = new DisplayedDocumentInfo(mainWindowViewModel.DisplayedDocumentInfo.ActionId,
						null, -1);
					// Clear selected table
					mainWindowViewModel.DisplayedTableInfo = new DisplayedTableInfo(mainWindowViewModel.DisplayedTableInfo.ActionId,
						null, DynamicAttributeId.EmptyId);
					Workspace_ShowWorkspaceAttributes();
					break;
				case "ExportFile":
				case "ImportFile":
				case "SaveProject":
				case "SaveProjectAs":
				case "ExportToMBEWeb":
					// Update everything
					Workspace_ShowWorkspaceAttributes();
					break;
			}
		}

		/// <summary>
		/// An action id of -1 matches no item, so a later rebuild never restores this viewer.
		/// </summary>
		private void Workspace_DoNotShowDocumentViewer()
		{
			mainWindowViewModel.DisplayedDocumentInfo = new DisplayedDocumentInfo(-1,
				null, -1);
			mainWindowViewModel.DisplayedDocumentTitle = "Document Viewer";
		}

		private void Workspace_DoNotShowTableViewer()
		{
			mainWindowViewModel.DisplayedTableInfo = new DisplayedTableInfo(-1, null, DynamicAttributeId.EmptyId);
			mainWindowViewModel.DisplayedTableTitle = "Table Viewer";
		}

		/// <summary>
		/// Rebuilds both lists from the script. The first import whose action id was not in the
		/// previous list is treated as new, and its first sub item is selected. Each viewer keeps
		/// its content only if some import or attribute source has the action id it shows;
		/// otherwise it is cleared after the imports are built. Export watchers are rebuilt at the
		/// end.
		/// </summary>
		private void Workspace_ShowWorkspaceAttributes()
		{
			var firstNewItemSelected = false;
			var restoreTableViewer = true;
			var restoreDocViewer = true;
			// Captured before the lists are cleared, so new imports can be told apart from
			// existing ones.
			var focusedActionIds = new HashSet<int>(viewModel.Imports.Select(item => item.CommandArgs.ActionId));
			viewModel.Imports.Clear();
			viewModel.Exports.Clear();

			// Groups the root assembly's instances by the action id that created them. Actions
			// without instances get no list here.
			var instancesForEachActionId = new ListMap<int, ICadInstance>(20);
			if (appController.CadProduct?.RootAssembly != null)
			{
				foreach (var cadInstance in appController.CadProduct.RootAssembly.Instances)
				{
					instancesForEachActionId.Add(cadInstance.ActionId, cadInstance);
				}
			}
			
			// Only formats that list at least one import extension can be chosen for an import.
			// The same rule with export extensions applies to exports below.
			var cadImportFormats = cadFormats.Where(format => format.GetImportSupportedFileExtensions().Length > 0)
			                                 .Select(format => new WorkspaceFormat(format, format.GetPopularName()))
			                                 .ToArray();
			var cadExportFormats = cadFormats.Where(format => format.GetExportSupportedFileExtensions().Length > 0)
			                                 .Select(format => new WorkspaceFormat(format, format.GetPopularName()))
			                                 .ToArray();

			foreach (var importInfo in GetImportInfoLines())
			{
				var actionIds = new[] { importInfo.ActionId };

				var instances = actionIds.SelectMany(actionId => instancesForEachActionId.GetList(actionId)
				                                                 ?? new List<ICadInstance>(capacity: 0))
				                         .ToList();

				var attributes = actionIds.SelectMany(actionId => appController.CadDocument?.Workspace.GetImportedAttributeIdsWithActionId(actionId) ??
				                                                  new DynamicAttributeId[0])
				                          .ToArray();

				// A multi-file name is shown as its presentation text rather than the encoded
				// string.
				var fileName = MultiFilenameHelpers.IsMultiFileEncodedString(importInfo.Filename)
					               ? MultiFilenameHelpers.GetFilenameTextForUserPresentation(importInfo.Filename)
					               : importInfo.Filename;

				// The file icon is used when the import produced instances or no attributes. The
				// attributes icon is used only for imports that yielded attributes and no
				// instances.
				var importItem = new WorkspaceItem(
					parent: viewModel,
					shortName: importInfo.Description,
					fullName: fileName,
					args: importInfo,
					isUpdateable: true,
					iconRelativePath: (instances.Count > 0) || (attributes.Length == 0) ? "import-file.png" : "import-attributes.png",
					canBeRefreshed: true);
				importItem.ErrorText = GetStrategy(importItem).ErrorText;
				importItem.HasImportedAttributes = true;
				importItem.SelectedFormat = cadImportFormats.FirstOrDefault(format => format.Format.Id == importInfo.SpecifiedFormatId);

				var documentInstances = appController.CadDocument?.Documents.Where(doc => actionIds.Contains(doc.ActionId)).ToArray() ??
				                        new ICadDocDocument[0];

				// A sub item is named after the referenced entity's published name, falling back
				// to the instance's own name when that is empty. Document sub items follow all
				// instance sub items.
				var subItems = instances.Select(instance =>
						new WorkspaceImportSubItem(importItem, instance.ActionId,
							string.IsNullOrEmpty(instance.ReferencedEntity.PublishedName) ? instance.PublishedName : instance.ReferencedEntity.PublishedName,
							instance.Id))
					.Concat(documentInstances.Select(doc => new WorkspaceImportSubItem(importItem, doc.ActionId, doc.Name, doc.Id))).ToArray();

				if (subItems.Length > 0)
				{
					AddSubItems(subItems, importItem, si => si, "items", true);
				}

				if (attributes.Length > 0)
				{
					AddSubItems(attributes,
						importItem,
						attrId => new WorkspaceAttributeSubItem(importItem, StandardDynamicObjectTypes.WorkspaceType.GetAttribute(attrId)?.DisplayName ?? "<Unknown Attribute>",
							attrId, null),
						"attributes",
						expandSubItems: false);
				}

				viewModel.Imports.Add(importItem);

				// Only one newly added import gets its first sub item selected per rebuild.
				if (!focusedActionIds.Contains(importInfo.ActionId) && !firstNewItemSelected)
				{
					firstNewItemSelected = true;
					SelectFirstSubItem(importItem, false);
					focusedActionIds.Clear();
				}

				foreach (var actionId in actionIds)
				{
					RestoreImportSubItemsIfNecessary(actionId, importItem, ref restoreDocViewer, ref restoreTableViewer, expandSubItems: false);
				}
			}

			// Attribute sources using the Standard connector are excluded by
			// GetAddAttributesInfoAndNames. Only records on the workspace object type whose
			// attribute resolves become sub items. The full display name is passed along only when
			// it differs from the short one.
			foreach (var addAttributesInfo in GetAddAttributesInfoAndNames())
			{
				var item = new WorkspaceItem(
					parent: viewModel,
					shortName: addAttributesInfo.Value,
					fullName: addAttributesInfo.Value,
					args: addAttributesInfo.Key,
					isUpdateable: false,
					iconRelativePath: "import-attributes.png",
					canBeRefreshed: true);
				item.ErrorText = GetStrategy(item).ErrorText;
				var attributes = addAttributesInfo.Key.AttributeRecords
					.Where(attrSetting => attrSetting.HasObjectType(StandardDynamicObjectTypes.WorkspaceType.Id))
					.Select(attrSetting => new { attrSetting, attrType = StandardDynamicObjectTypes.WorkspaceType.GetAttribute(attrSetting.AttributeId) })
					.Where(pair => pair.attrType != null)
					.Select(pair => pair.attrType)
					.ToArray();
				AddSubItems(attributes, item, attrType =>
					new WorkspaceAttributeSubItem(item, attrType.ShortDisplayName, attrType.Id,
						attrType.DisplayName == attrType.ShortDisplayName ? null : attrType.DisplayName),
					"attributes", false);

				viewModel.Imports.Add(item);

				RestoreImportSubItemsIfNecessary(addAttributesInfo.Key.ActionId, item, ref restoreDocViewer, ref restoreTableViewer, true);
			}

			// Plug-in actions never show an error and cannot be refreshed. Their sub items are the
			// attributes imported under their action id.
			foreach(var plugInAction in CadScriptDocument.PlugInActions)
			{
				var item = new WorkspaceItem(
					parent: viewModel,
					shortName: plugInAction.PlugInDisplayName,
					fullName: plugInAction.PlugInDisplayName,
					args: plugInAction,
					isUpdateable: false,
					iconRelativePath: "import-attributes.png",
					canBeRefreshed: false)
				{
					ErrorText = ""
				};
				var attributes = appController.CadDocument?.Workspace.GetImportedAttributeIdsWithActionId(plugInAction.ActionId).ToArray() ?? new DynamicAttributeId[0];

				if (attributes.Length > 0)
				{
					AddSubItems(attributes,
						item,
						attrId => new WorkspaceAttributeSubItem(item, StandardDynamicObjectTypes.WorkspaceType.GetAttribute(attrId)?.DisplayName ?? "<Unknown Attribute>", attrId, null),
						"attributes",
						expandSubItems: false);
				}

				viewModel.Imports.Add(item);
			}

			if (restoreTableViewer)
			{
				Workspace_DoNotShowTableViewer();
			}

			if (restoreDocViewer)
			{
				Workspace_DoNotShowDocumentViewer();
			}

			// Export Files
			foreach (var exportInfo in GetExportInfoLines())
			{
				var isMBEWebPublishing = exportInfo.SpecifiedFormatId == FormatIds.MBEWebFormat;
				var isExportFile = !isMBEWebPublishing;
				var fileName = exportInfo.Filename;
				if (MultiFilenameHelpers.IsMultiFileEncodedString(fileName))
				{
					fileName = MultiFilenameHelpers.DecodeMultipleFilenames(fileName).First();
				}
				var item = new WorkspaceItem(
					parent: viewModel,
					shortName: exportInfo.Description,
					fullName: fileName,
					args: exportInfo,
					isUpdateable: isExportFile,
					iconRelativePath: "export-file.png",
					canBeRefreshed: true)
				{
					SelectedFormat = cadExportFormats.FirstOrDefault(format => format.Format.Id == exportInfo.SpecifiedFormatId)
				};
				item.ErrorText = GetStrategy(item).ErrorText;

				viewModel.Exports.Add(item);

				if (isMBEWebPublishing)
				{ 
					var mbeWebPublishingStrategy = (MBEWebPublishingStrategy)GetStrategy(item);
					item.ShortName = mbeWebPublishingStrategy.BuildDescription();
				}
			}
			// Reassigning the property reruns its setter, so the watchers now follow the export
			// list just built.
			AutoRefreshExports = AutoRefreshExports; // Update file watchers
		}

		/// <summary>
		/// If a viewer shows this action, it is kept instead of being cleared. When its content was
		/// dropped (null), the first sub item is selected to fill it again. Both flags are passed
		/// by reference so the caller knows afterwards which viewers were claimed.
		/// </summary>
		private void RestoreImportSubItemsIfNecessary(int actionId, WorkspaceItem item, ref bool restoreDocViewer, ref bool restoreTableViewer, bool expandSubItems)
		{
			if (mainWindowViewModel.DisplayedTableInfo.ActionId == actionId)
			{
				restoreTableViewer = false;
				if (mainWindowViewModel.DisplayedTableInfo.DisplayedTable == null)
				{
					SelectFirstSubItem(item, expandSubItems);
				}
			}
			if (mainWindowViewModel.DisplayedDocumentInfo.ActionId == actionId)
			{
				restoreDocViewer = false;
				if (mainWindowViewModel.DisplayedDocumentInfo.DisplayedDocumentImages == null)
				{
					SelectFirstSubItem(item, expandSubItems);
				}
			}
		}

		/// <summary>
		/// Without the expanded flag the list is capped at five. For example, eight attributes give
		/// five sub items plus "... (click to show all 8 attributes)". An action with no entry in
		/// the dictionary reads as not expanded.
		/// </summary>
		private void AddSubItems<T>(T[] dataCollection, WorkspaceItem item, Func<T, WorkspaceSubItem> dataToSubItemFunc, 
			string subItemPluralLabel, bool expandSubItems)
		{
			mParentSizedControlState.TryGetValue(item.CommandArgs.ActionId, out var showAll);

			var maxSubItems = showAll ? int.MaxValue : 5;
				
			for (int i = 0; i < dataCollection.Length && i < maxSubItems; ++i)
			{
				item.SubItems.Add(dataToSubItemFunc(dataCollection[i]));
			}
			if (dataCollection.Length > maxSubItems)
			{
				item.SubItems.Add(new WorkspaceDummySubItem(item, item.CommandArgs.ActionId, 
					string.Format("... (click to show all {0} {1})", dataCollection.Length, subItemPluralLabel),
					expandSubItems));
			}
		}

		/// <summary>
		/// Only the arguments of the first ImportCmd command in the script are used.
		/// GetExportInfoLines does the same for ExportCmd.
		/// </summary>
		private IEnumerable<IImportExportCmdArgs> GetImportInfoLines()
		{
			return GetFirstInstanceCadCommandOfName("ImportCmd");
		}

		private IEnumerable<IImportExportCmdArgs> GetExportInfoLines()
		{
			return GetFirstInstanceCadCommandOfName("ExportCmd");
		}

		/// <summary>
		/// Keyed by the command arguments, with the connector's display name as the value.
		/// Arguments using the Standard connector are left out.
		/// </summary>
		private Dictionary<IAddAttributesCmdArgs, string> GetAddAttributesInfoAndNames()
		{
			var dict = new Dictionary<IAddAttributesCmdArgs,string>();
			var cmd = CadScriptDocument?.FindFirstCommandWithName("AddAttributesCmd");
			if (cmd != null)
			{
				foreach (IAddAttributesCmdArgs commandArgs in cmd.CommandArgsList)
				{
					if (commandArgs.DataConnectorId != KnownDataConnectorIds.Standard)
					{
						dict.Add(commandArgs, GetNameForDataConnector(commandArgs));
					}
				}
			}
			return dict;
		}

		/// <summary>
		/// When no connector can be found, the connector id's string form is used as the name.
		/// </summary>
		private static string GetNameForDataConnector(IAddAttributesCmdArgs commandArgs)
		{
			var connector = commandArgs.GetDataConnector();
			if (connector == null)
				return commandArgs.DataConnectorId.ToString();
			return connector.DisplayName;
		}

		private ICadScriptDocument CadScriptDocument => appController.CadScriptDocument;

		/// <summary>
		/// The setter first disables and drops every existing watcher and clears the throttle
		/// times. When the value is true, it collects each export item's secondary paths, expands
		/// preprocessor variables, and makes the paths absolute. Paths that raise ArgumentException
		/// are skipped, and only files that already exist are watched. An exception anywhere else
		/// shows its message and stops watchers being created for the remaining items. The getter
		/// is private.
		/// </summary>
		public bool AutoRefreshExports
		{
			private get => mAutoRefreshExports;
			set
			{
				mAutoRefreshExports = value;

				// Clear and any existing listeners
				foreach (var fsw in mFileSystemWatchers)
				{
					fsw.EnableRaisingEvents = false;
				}
				mFileSystemWatchers.Clear();
				mCountOfRecentChanges.Clear();

				if (!mAutoRefreshExports)
					return;

				// Create new listeners for our export files
				try
				{
					foreach (var exportItem in viewModel.Exports)
					{
						var strategy = GetStrategy(exportItem);
						var paths = new List<string>();
						// The callback returns each path unchanged; it is used only to read the
						// paths.
						strategy.UpdateSecondaryPaths(path =>
						{
							try
							{
								if (!string.IsNullOrEmpty(path))
								{
									paths.Add(Path.GetFullPath(new ScriptPreprocessor(CoreToolkitFactory.Instance.PreprocessorVariables).Process(path)));
								}
							}
							catch (ArgumentException)
							{
							}
							return path;
						});
						foreach (var path in paths)
						{
							if (!string.IsNullOrEmpty(path))
							{
								if (!File.Exists(path))
								{
									Console.WriteLine("NOT WATCHING " + path + " BECAUSE FILE DOES NOT EXIST");
									continue;
								}

								var dirname = Path.GetDirectoryName(path);
								var filename = Path.GetFileName(path);
								if ((dirname == null) || (filename == null))
								{
									Console.WriteLine("NOT WATCHING " + path + " BECAUSE DIRNAME OR FILENAME IS NULL");
									continue;
								}

								var updatedNotify = exportItem;
								// Each watcher observes one file name in its own directory.
								var watcher = new FileSystemWatcher(dirname, filename)
								{
									EnableRaisingEvents = true,
									NotifyFilter = NotifyFilters.FileName
									             | NotifyFilters.Attributes
									             | NotifyFilters.Size
									             | NotifyFilters.LastWrite
									             | NotifyFilters.CreationTime
									             | NotifyFilters.Security,
								};
								watcher.Changed += (source, args) =>
								{
									// Watcher events arrive on a background thread. They are
									// marshalled synchronously to the view's dispatcher and run
									// under the shared lock.
									view.Dispatcher.Invoke(DispatcherPriority.Normal, () =>
									{
										lock (_workspace_ShowWorkspaceAttributesLock)
										{
											OnFileSystemWatcherChanged(updatedNotify);
										}
									});
								};

								mFileSystemWatchers.Add(watcher);
							}
						}
					}
				}
				catch (Exception err)
				{
					userInputService.ShowErrorMessage(err.Message);
				}
			}
		}

		/// <summary>
		/// Throttles per item. An event within five seconds of the last handled refresh is dropped;
		/// for example, a second write two seconds after the first is ignored. Otherwise the
		/// handler waits half a second, refreshes and reopens the item, and records the time only
		/// if both succeed. Failures are shown to the user instead of being thrown.
		/// </summary>
		private void OnFileSystemWatcherChanged(WorkspaceItem exportItem)
		{
			if (mCountOfRecentChanges.ContainsKey(exportItem) && (DateTime.Now - mCountOfRecentChanges[exportItem]) < TimeSpan.FromSeconds(5))
				return; // Too much activity!

			try
			{
				Thread.Sleep(500); // It hasn't had a chance to be populated
				RefreshWorkspaceItem(exportItem);
				Item_OpenItem(exportItem);
				mCountOfRecentChanges[exportItem] = DateTime.Now;
			}
			catch (Exception err)
			{
				userInputService.ShowErrorMessage(err.Message);
			}
		}

		/// <summary>
		/// Reads only the first command with the given name. Its arguments that are not
		/// import/export arguments are dropped. With no script or no such command, the result is an
		/// empty list.
		/// </summary>
		private IEnumerable<IImportExportCmdArgs> GetFirstInstanceCadCommandOfName(string commandName)
		{
			var toReturn = new List<IImportExportCmdArgs>();
			var commandByName = CadScriptDocument?.FindFirstCommandWithName(commandName);
			if (commandByName != null)
			{
				toReturn.AddRange(commandByName.CommandArgsList.OfType<IImportExportCmdArgs>());
			}
			return toReturn;
		}

		private void ShowWorkspaceAttributes_Command()
		{
			// Opens the workspace attribute dialog with no field preselected.
			ShowAttributeControlHost(DynamicAttributeId.InvalidId);
		}

		/// <summary>
		/// Any error message returned by the helper is discarded.
		/// </summary>
		internal static string GetAbsolutePath(string filename)
		{
			var exceptionMessageIgnored = true;
			return RelativePathHelper.GetAbsolutePath(filename, out exceptionMessageIgnored);
		}
	}
}
