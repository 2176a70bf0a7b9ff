/*
 * Keeps a document tree view model and the application's current selection in step, and rebuilds
 * the tree whenever documents are added or removed or the document script changes. Selection
 * changes flow into viewModel.SelectedNodeId, and changes to SelectedNodeId flow back into the
 * selection through PropertyChanged, so each direction can set off the other. All three handlers
 * are attached in the constructor and are not detached in this class.
 */
using System;
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.Controllers
{
	public class DocumentStructureController
	{
		private readonly DocumentStructureViewModel viewModel;
		private readonly AppController appController;
		private readonly IBasicSelection selection;

		public DocumentStructureController(DocumentStructureViewModel viewModel, AppController appController,
			IBasicSelection selection, ICoreWindowManager windowManager)
		{
			this.viewModel = viewModel;
			this.appController = appController;
			this.selection = selection;

			appController.BrokeredEvent += (sender, args) => OnBrokeredEvent(args);
			viewModel.PropertyChanged += viewModel_PropertyChanged;

			selection.SelectionChanged += Selection_SelectionChanged;
		}

		private void Selection_SelectionChanged(object sender, SelectionChangedEventArgs<ISelectedItem> e)
		{
			// A document in the selection wins over a document page; only when no document is
			// selected is the first page's id used.
			RichSelection selection = new RichSelection(this.selection, appController.CadProduct, appController.CadScriptDocument);
			var firstDoc = selection.GetDocuments().FirstOrDefault();
			int docNodeId;
			if (firstDoc == null)
			{
				var docPage = selection.GetDocumentPages().FirstOrDefault();
				
				// -1 marks that neither a document nor a page is selected.
				docNodeId = docPage == null ? -1 : docPage.Id;
			}
			else
			{
				docNodeId = firstDoc.Id;
			}

			try
			{
				// Setting this can raise PropertyChanged and so reach viewModel_PropertyChanged,
				// which may change the selection again; any exception from that chain is
				// swallowed.
				viewModel.SelectedNodeId = docNodeId;
			}
			catch
			{
				// Ignore errors.
			}
		}

		private void viewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "SelectedNodeId")
			{
				int nodeId = viewModel.SelectedNodeId;
				// With no CadDocument loaded, or no document for this id (for example the -1 from
				// an empty selection), doc is null and the selection is left unchanged.
				ICadDocDocument doc = appController.CadDocument?.GetDocument(nodeId);
				if (doc != null)
				{
					selection.MakeCurrentSelection(new SelectedItem(doc != null ? EntityType.ExportDocument : EntityType.ImportDocument, nodeId));
				}
			}
		}

		/// <summary>
		/// A static, settable factory shared by every instance; by default it creates a
		/// DispatcherTimerWrapper.
		/// </summary>
		public static Func<IDispatcherTimer> CreateTimer { get; set; } = () => new DispatcherTimerWrapper();

		void OnBrokeredEvent(BrokeredEventArgs e)
		{
			var eventType = e.EventType;
			if (eventType == BrokeredEventType.DocumentAdded ||
				eventType == BrokeredEventType.DocScriptUpdated ||
				eventType == BrokeredEventType.DocumentRemoved)
			{
				UpdateRoot();
			}
		}

		private void UpdateRoot()
		{
			try
			{
				var rootNode = viewModel.TreeListModel;
				// Batch loading stays on while the old children are cleared and the new ones are
				// added, and it is switched off after the loop.
				rootNode.IsBatchLoading = true;
				// The existing nodes are disposed as they are cleared, and a fresh node is then
				// built for each document, so the tree is rebuilt in full on every event.
				rootNode.Children.ClearWithDispose();

				if (appController.CadDocument != null)
				{
					foreach (var doc in appController.CadDocument.Documents)
					{
						DocumentNodeTreeModel node = new DocumentNodeTreeModel(doc.Id, viewModel) { DisplayName = doc.Name };
						rootNode.Children.Add(node);
					}
				}

				rootNode.IsBatchLoading = false;

				System.Console.WriteLine(string.Format("Loaded data. # nodes = {0}", viewModel.TotalNodeCount));
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e);
			}
		}
	}
}
