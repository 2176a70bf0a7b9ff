/*
 * Base for commands that flip the renderer's placement-widget enable flag. It listens to the
 * TogglePlacementWidgets render property, is always executable, and each run sets the flag to the
 * opposite of its current value.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public abstract class PlacementWidgetToggler: RenderPropertyListener
	{
		#region Constructors
		
		protected PlacementWidgetToggler(string displayText, string detailedDisplayText) :
			base(new[]{"TogglePlacementWidgets"}, displayText, detailedDisplayText)
		{
		}

		#endregion

		#region ICommand
		protected override void EvaluateCanExecute()
		{
			CanExecute = true;
		}

		protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
		{
			ToggleVisibilityOfPlacementWidgets();
		}
		
		#endregion

		private void ToggleVisibilityOfPlacementWidgets()
		{
			renderControl.SetEnablePlacementWidgets(!renderControl.EnablePlacementWidgets);
		}
	}
}
