/*
 * Switches the renderer to a fixed render mode. When asked, it also copies the wireframe and
 * transparency flags from a given RenderSettings object. The command is enabled only while the
 * renderer is in some other mode.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.Commands
{
	public class RenderModeCommand : RendererCommand
	{
		private readonly RenderMode _renderMode;
		private readonly RenderSettings _renderSettings;
		/// <summary>
		/// When true, Execute copies Wireframe from _renderSettings. The transparency flag below
		/// works the same way for Transparent.
		/// </summary>
		private readonly bool _requestingWireframe;
		private readonly bool _requestingTransparency;

		public RenderModeCommand(ICoreRenderer renderer, RenderMode renderMode,
			RenderSettings renderSettings, bool updateWireframe = false, bool updateTransparent = false)
			: base(renderer)
		{
			_renderSettings = renderSettings;
			_renderMode = renderMode;
			_requestingWireframe = updateWireframe;
			_requestingTransparency = updateTransparent;
		}

		public override bool CanExecute(object parameter)
		{
			return renderer.RenderMode != _renderMode;
		}

		public override void Execute(object parameter)
		{
			// Starts from the renderer's current settings, so any flag that is not requested keeps
			// its present value.
			var renderSettings = renderer.RenderSettings;

			if (_requestingWireframe)
				renderSettings.Wireframe = _renderSettings.Wireframe;

			if (_requestingTransparency)
				renderSettings.Transparent = _renderSettings.Transparent;

			// The settings are assigned back before RenderMode is set, so both updates are done
			// before bound commands requery.
			renderer.RenderSettings = renderSettings;
			renderer.RenderMode = _renderMode;
			System.Windows.Input.CommandManager.InvalidateRequerySuggested();
		}
	}
}
