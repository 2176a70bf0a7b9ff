/*
 * Zooms the render control to the extents of the current selection. CanExecute is set to true in
 * the constructor, and EvaluateCanExecute is overridden to do nothing.
 */
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class ZoomToExtentsCommand : RenderPropertyListener
	{
		#region CreateCommandArgs Implementation

		public override string CommandName
		{
			get { return "ZoomToExtents"; }
		}
		#endregion

		public ZoomToExtentsCommand() : base(new string[0], "Zoom to Part", "Zoom to the extents of the selected component bounding box.")
		{
			CanExecute = true;
		}

		protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
		{
			renderControl.ZoomToSelectionExtents();
		}

		protected override void EvaluateCanExecute()
		{
		}
	}
}
