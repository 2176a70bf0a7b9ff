/*
 * Flips the renderer's transparency flag. It reads RenderSettings, inverts Transparent and assigns
 * the settings back to the renderer.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.Commands
{
	public class ToggleTransparencyCommand : RendererCommand
	{
		public ToggleTransparencyCommand(ICoreRenderer renderer)
			: base(renderer)
		{
		}

		public override bool CanExecute(object parameter)
		{
			// Disabled in Shaded mode. Every other render mode allows the toggle.
			return renderer.RenderMode != RenderMode.Shaded;
		}

		public override void Execute(object parameter)
		{
			var renderSettings = renderer.RenderSettings;
			renderSettings.Transparent = !renderSettings.Transparent;
			renderer.RenderSettings = renderSettings;
			System.Windows.Input.CommandManager.InvalidateRequerySuggested();
		}
	}
}
