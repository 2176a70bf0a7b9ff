/*
 * Registers the placement tool toggle under the command name EnablePlacementWidgets; running it
 * flips the renderer's placement-widget flag.
 */
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class TogglePlacementWidgetsCommand : PlacementWidgetToggler
	{
		public override string CommandName
		{
			get { return "EnablePlacementWidgets"; }
		}

		public TogglePlacementWidgetsCommand()
			: base("Enable Placement Tools", "Enable Placement Tools (Ctrl+Shift+P)")
		{
		}
	}
}
