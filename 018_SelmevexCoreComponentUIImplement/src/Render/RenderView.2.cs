namespace Selmevex.Core.Component.UI.Implementation.CommonControls.Render
{
    /// <summary>
    /// Whether the 3D view goes back to its starting camera when its page is loaded again.
    /// </summary>
    public partial class RenderView
    {
        private bool resetViewOnReload;

        public bool GetResetViewOnReload()
        {
            return resetViewOnReload;
        }

        /// <summary>Set by the page's settings; listeners hear "ResetViewOnReload".</summary>
        public void SetResetViewOnReload(bool value)
        {
            resetViewOnReload = value;
            FirePropertyChanged("ResetViewOnReload");
        }
    }
}
