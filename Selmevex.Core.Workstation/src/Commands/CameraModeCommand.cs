/*
 * Sets the renderer's default camera mode to the mode fixed at construction, and is enabled only
 * while the renderer uses a different mode.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Workstation.Commands
{
	public class CameraModeCommand : RendererCommand
	{
		private readonly ERenderManipulatorMode _mode;

		public CameraModeCommand(ICoreRenderer renderer, ERenderManipulatorMode mode)
			: base(renderer)
		{
			_mode = mode;
		}

		public override bool CanExecute(object parameter)
		{
			return renderer.DefaultCameraMode != _mode;
		}

		public override void Execute(object parameter)
		{
			renderer.DefaultCameraMode = _mode;
			// Makes WPF re-read CanExecute, so this command becomes disabled once its mode is in
			// place.
			System.Windows.Input.CommandManager.InvalidateRequerySuggested();
		}
	}
}
