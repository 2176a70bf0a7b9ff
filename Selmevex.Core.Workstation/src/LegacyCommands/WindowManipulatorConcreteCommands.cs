/*
 * Concrete show and hide commands, one pair per named window. Each one passes its display texts,
 * its operation and its window name to WindowManipulator and supplies a CommandName. Most keep the
 * base action of showing or hiding their single window. The show commands for 3D, the table viewer
 * and the document viewer instead switch the main view area: they hide the windows of the other
 * two views and then show their own. The document viewer's hide command also hides the document
 * structure window.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	/// <summary>
	/// Shows the "Views" window and is enabled only while that window is hidden.
	/// </summary>
	public class ShowViewWindowCommand : WindowManipulator
	{
		public ShowViewWindowCommand() : base("Show Views", "Show Views", WindowOperation.Show, "Views")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "ShowViews"; }
		}
		#endregion
	}

	/// <summary>
	/// Hides the "Views" window and is enabled only while it is visible. Hide3DWindows also closes
	/// this window.
	/// </summary>
	public class HideViewWindowCommand : WindowManipulator
	{
		public HideViewWindowCommand() : base("Hide Views", "Hide Views", WindowOperation.Hide, "Views")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "HideViews"; }
		}
		#endregion
	}

	/// <summary>
	/// Shows the "Workspace" window with the base behaviour, and no other window is touched.
	/// </summary>
	public class ShowWorkspaceCommand : WindowManipulator
	{
		public ShowWorkspaceCommand() : base("Show Workspace", "Show Workspace", WindowOperation.Show, "Workspace")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "ShowWorkspace"; }
		}
		#endregion
	}

	/// <summary>
	/// Hides the "Workspace" window with the base behaviour.
	/// </summary>
	public class HideWorkspaceCommand : WindowManipulator
	{
		public HideWorkspaceCommand() : base("Hide Workspace", "Hide Workspace", WindowOperation.Hide, "Workspace")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "HideWorkspace"; }
		}
		#endregion
	}

	/// <summary>
	/// Shows "ProductStructure", which Show3DWindows also opens together with the 3D view.
	/// </summary>
	public class ShowProductStructureCommand : WindowManipulator
	{
		public ShowProductStructureCommand() : base("Show product structure", "Show product structure", WindowOperation.Show, "ProductStructure")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "ShowProductStructure"; }
		}
		#endregion
	}

	/// <summary>
	/// Hides "ProductStructure", one of the windows that Hide3DWindows closes when the table viewer
	/// or document viewer is shown.
	/// </summary>
	public class HideProductStructureCommand : WindowManipulator
	{
		public HideProductStructureCommand() : base("Hide product structure", "Hide product structure", WindowOperation.Hide, "ProductStructure")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "HideProductStructure"; }
		}
		#endregion
	}

	/// <summary>
	/// Shows "DocumentStructure" by itself. ShowDocumentViewerCommand also opens it.
	/// </summary>
	public class ShowDocumentStructureCommand : WindowManipulator
	{
		public ShowDocumentStructureCommand() : base("Show Document Structure", "Show Document Structure", WindowOperation.Show, "DocumentStructure")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "ShowDocumentStructure"; }
		}
		#endregion
	}

	/// <summary>
	/// Hides "DocumentStructure". The 3D and table viewer commands and HideDocumentViewerCommand
	/// close it as well.
	/// </summary>
	public class HideDocumentStructureCommand : WindowManipulator
	{
		public HideDocumentStructureCommand() : base("Hide Document Structure", "Hide Document Structure", WindowOperation.Hide, "DocumentStructure")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "HideDocumentStructure"; }
		}
		#endregion
	}

	/// <summary>
	/// Shows the "TransformationInspector" window, which none of the view switches touch.
	/// </summary>
	public class ShowTransformationInspectorCommand : WindowManipulator
	{
		public ShowTransformationInspectorCommand() : base("Show Transformation Inspector", "Show Transformation Inspector", WindowOperation.Show, "TransformationInspector")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "ShowTransformationInspector"; }
		}
		#endregion
	}

	/// <summary>
	/// Hides the "TransformationInspector" window with the base behaviour.
	/// </summary>
	public class HideTransformationInspectorCommand : WindowManipulator
	{
		public HideTransformationInspectorCommand() : base("Hide Transformation Inspector", "Hide Transformation Inspector", WindowOperation.Hide, "TransformationInspector")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "HideTransformationInspector"; }
		}
		#endregion
	}

	/// <summary>
	/// The short display text "Annotation Settings" is shared with the hide command, and only the
	/// detailed text tells the two apart.
	/// </summary>
	public class ShowAnnotationSettingsCommand : WindowManipulator
	{
		public ShowAnnotationSettingsCommand()
			: base("Annotation Settings", "Show Annotation Settings", WindowOperation.Show, "AnnotationSettings")
		{
		}

		#region CreateCommandArgs Implementation

		public override string CommandName
		{
			get { return "ShowAnnotationSettings"; }
		}

		#endregion
	}

	/// <summary>
	/// Hides "AnnotationSettings" and uses the same short display text as the show command.
	/// </summary>
	public class HideAnnotationSettingsCommand : WindowManipulator
	{
		public HideAnnotationSettingsCommand()
			: base("Annotation Settings", "Hide Annotation Settings", WindowOperation.Hide, "AnnotationSettings")
		{
		}

		#region CreateCommandArgs Implementation

		public override string CommandName
		{
			get { return "HideAnnotationSettings"; }
		}

		#endregion
	}

	/// <summary>
	/// Shows the "Queries" window, which is a different window from "ViewQueries".
	/// </summary>
	public class ShowQueriesCommand : WindowManipulator
	{
		public ShowQueriesCommand() : base("Queries", "Show queries", WindowOperation.Show, "Queries")
		{

		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "ShowQueries"; }
		}
		#endregion
	}

	/// <summary>
	/// Hides the "Queries" window with the base behaviour.
	/// </summary>
	public class HideQueriesCommand : WindowManipulator
	{
		public HideQueriesCommand() : base("Queries", "Hide queries", WindowOperation.Hide, "Queries")
		{

		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "HideQueries"; }
		}
		#endregion
	}

	/// <summary>
	/// Shows "ViewQueries" without the recipe check that Show3DWindows applies, so the window opens
	/// even when the recipe has no view queries.
	/// </summary>
	public class ShowViewQueriesCommand : WindowManipulator
	{
		public ShowViewQueriesCommand() : base("View Queries", "Show view queries", WindowOperation.Show, "ViewQueries")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "ShowViewQueries"; }
		}
		#endregion
	}

	/// <summary>
	/// Hides "ViewQueries" with the base behaviour.
	/// </summary>
	public class HideViewQueriesCommand : WindowManipulator
	{
		public HideViewQueriesCommand() : base("View Queries", "Hide view queries", WindowOperation.Hide, "ViewQueries")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "HideViewQueries"; }
		}
		#endregion
	}

	/// <summary>
	/// Makes the 3D view the active main view.
	/// </summary>
	public class Show3DCommand : WindowManipulator
	{
		public Show3DCommand() : base("3D", "Show 3D", WindowOperation.Show, "ThreeD")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "Show3D"; }
		}
		#endregion

		/// <summary>
		/// Hides the table viewer, the document viewer and the document structure. It then shows
		/// ThreeD unconditionally, so Show3DWindows finds ThreeD already visible and moves on to
		/// the rest of the 3D group.
		/// </summary>
		protected override void DoCommand()
		{
			// Hide the other views
			if (!windowManager.IsWindowHidden("TableViewer"))
			{
				windowManager.HideWindow("TableViewer");
			}

			if (!windowManager.IsWindowHidden("DocumentViewer"))
			{
				windowManager.HideWindow("DocumentViewer");
			}

			if (!windowManager.IsWindowHidden("DocumentStructure"))
			{
				windowManager.HideWindow("DocumentStructure");
			}

			// Show the target window
			windowManager.ShowWindow(windowName);
			Show3DWindows();
		}
	}

	/// <summary>
	/// Hides only the ThreeD window. Views, the queries windows and the other 3D-group windows stay
	/// as they are.
	/// </summary>
	public class Hide3DCommand : WindowManipulator
	{
		public Hide3DCommand() : base("3D", "Hide 3D", WindowOperation.Hide, "ThreeD")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "Hide3D"; }
		}
		#endregion
	}

	/// <summary>
	/// Makes the table viewer the active main view.
	/// </summary>
	public class ShowTableViewerCommand : WindowManipulator
	{
		public ShowTableViewerCommand() : base("Table Viewer", "Show Table Viewer", WindowOperation.Show, "TableViewer")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "ShowTableViewer"; }
		}
		#endregion


		/// <summary>
		/// Closes every 3D-group window, the document viewer and the document structure, then shows
		/// TableViewer even if it is already visible.
		/// </summary>
		protected override void DoCommand()
		{
			Hide3DWindows();

			// Hide the other views
			if (!windowManager.IsWindowHidden("DocumentViewer"))
			{
				windowManager.HideWindow("DocumentViewer");
			}

			if (!windowManager.IsWindowHidden("DocumentStructure"))
			{
				windowManager.HideWindow("DocumentStructure");
			}

			// Show the target window
			windowManager.ShowWindow(windowName);
		}
	}

	/// <summary>
	/// Hides only TableViewer and leaves the other views untouched.
	/// </summary>
	public class HideTableViewerCommand : WindowManipulator
	{
		public HideTableViewerCommand() : base("Table Viewer", "Hide Table Viewer", WindowOperation.Hide, "TableViewer")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "HideTableViewer"; }
		}
		#endregion
	}

	/// <summary>
	/// Makes the document viewer the active main view and keeps the document structure beside it.
	/// </summary>
	public class ShowDocumentViewerCommand : WindowManipulator
	{
		public ShowDocumentViewerCommand() : base("Document Viewer", "Show Document Viewer", WindowOperation.Show, "DocumentViewer")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "ShowDocumentViewer"; }
		}
		#endregion


		/// <summary>
		/// Closes the 3D group and the table viewer and opens DocumentStructure, then shows
		/// DocumentViewer. Of the three view switches, this is the only one that leaves the
		/// document structure visible.
		/// </summary>
		protected override void DoCommand()
		{
			Hide3DWindows();

			// Hide the other views
			if (!windowManager.IsWindowHidden("TableViewer"))
			{
				windowManager.HideWindow("TableViewer");
			}

			if (windowManager.IsWindowHidden("DocumentStructure"))
			{
				windowManager.ShowWindow("DocumentStructure");
			}

			// Show the target window
			windowManager.ShowWindow(windowName);
		}
	}

	/// <summary>
	/// Hides the document viewer together with the document structure.
	/// </summary>
	public class HideDocumentViewerCommand : WindowManipulator
	{
		public HideDocumentViewerCommand() : base("Document Viewer", "Hide Document Viewer", WindowOperation.Hide, "DocumentViewer")
		{
		}

		#region CreateCommandArgs Implementation
		public override string CommandName
		{
			get { return "HideDocumentViewer"; }
		}
		#endregion

		/// <summary>
		/// Closes DocumentStructure along with the viewer, matching ShowDocumentViewerCommand,
		/// which opens both. The viewer itself is hidden without checking its state first.
		/// </summary>
		protected override void DoCommand()
		{
			if (!windowManager.IsWindowHidden("DocumentStructure"))
			{
				windowManager.HideWindow("DocumentStructure");
			}

			windowManager.HideWindow(windowName);
		}
	}
}
