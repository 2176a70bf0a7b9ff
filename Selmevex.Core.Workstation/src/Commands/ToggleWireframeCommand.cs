/*
 * Inverts the renderer's Wireframe flag by reading RenderSettings, changing the flag and writing
 * the settings back. The command is always enabled.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.Commands
{
	public class ToggleWireframeCommand : RendererCommand
	{
		public ToggleWireframeCommand(ICoreRenderer renderer)
			: base(renderer)
		{
		}

		public override bool CanExecute(object parameter)
		{
			return true;
		}

		public override void Execute(object parameter)
		{
			var renderSettings = renderer.RenderSettings;
			renderSettings.Wireframe = !renderSettings.Wireframe;
			renderer.RenderSettings = renderSettings;
			// Tells WPF to re-evaluate every command that listens through RequerySuggested.
			System.Windows.Input.CommandManager.InvalidateRequerySuggested();
		}
	}
}
