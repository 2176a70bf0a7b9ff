/*
 * Switches the renderer's camera between perspective and orthographic projection by changing a
 * copy of the current camera settings and handing that copy back to the renderer.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.Commands
{
	public class CameraProjectionCommand : RendererCommand
	{
		public CameraProjectionCommand(ICoreRenderer renderer)
			: base(renderer)
		{
		}

		public override bool CanExecute(object parameter)
		{
			return true;
		}

		public override void Execute(object parameter)
		{
			// The change is made on a new CameraSettings filled by CopySettingsFrom and then
			// applied through SetCameraSettings.
			var clone = new CameraSettings();
			clone.CopySettingsFrom(renderer.CameraSettings);
			// Any projection other than Perspective becomes Perspective, not only Orthographic.
			clone.Projection = (clone.Projection == EViewProjectionMode.Perspective) ? EViewProjectionMode.Orthographic : EViewProjectionMode.Perspective;
			renderer.SetCameraSettings(clone, true);
			System.Windows.Input.CommandManager.InvalidateRequerySuggested();
		}
	}
}
