namespace Selmevex.Core.Component.UI.Implementation.CommonControls.Render
{
    /// <summary>
    /// Whether the 3D view goes back to its starting camera when its page is loaded again. The
    /// page's setting that turns this on is not in the repository, so it stays off.
    /// </summary>
    public partial class RenderView
    {
        public bool GetResetViewOnReload()
        {
            return false;
        }
    }
}
