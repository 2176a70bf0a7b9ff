/*
 * Resets the renderer's camera so that it sits at the origin, looks along +Z and has a target
 * distance of 1. Other fields of the settings keep the values that were read from the renderer.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Workstation.Commands
{
	public class Update3DViewCommand : RendererCommand
	{
		public Update3DViewCommand(ICoreRenderer renderer)
			: base(renderer)
		{
		}

		public override bool CanExecute(object parameter)
		{
			return true;
		}

		public override void Execute(object parameter)
		{
			var cs = renderer.CameraSettings;

			cs.Position = Vector3d.Zero;
			cs.ViewDirection = Vector3d.UnitZ;
			cs.TargetDistance = 1;

			renderer.SetCameraSettings(cs, true);
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
		}
	}
}
