using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	/// <summary>
	/// Base class for changing the camera position to view a placement axis.
	/// </summary>
	public abstract class PlacementAxisChanger : RenderPropertyListener
	{
		/// <summary>
		/// Receives the renderer and decides which axis and direction the camera is set to.
		/// </summary>
		private readonly Action<Component.UI.Interfaces.DataObjects.ICoreRenderer> executeAction;

		/// <summary>
		/// Initializes a new instance of the <see cref="PlacementAxisChanger"/> class.
		/// </summary>
		/// <param name="displayText">The display text.</param>
		/// <param name="detailedDisplayText">The detailed description of the command. Used as tooltip.</param>
		/// <param name="executeAction">The action to execute.</param>
		protected PlacementAxisChanger(string displayText, string detailedDisplayText, Action<Component.UI.Interfaces.DataObjects.ICoreRenderer> executeAction)
			: base(new[] { "EnablePlacementWidgets"}, displayText, detailedDisplayText)
		{
			this.executeAction = executeAction;
		}

		protected override void EvaluateCanExecute()
		{
			// Axis views are only offered while the placement tools are enabled.
			CanExecute = renderControl.EnablePlacementWidgets;
		}

		protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
		{
			executeAction(renderControl);
		}
	}
}
