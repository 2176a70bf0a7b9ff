namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>Makes the renderer that draws through a browser.</summary>
    public class RenderTargetFactory
    {
        /// <summary>The renderer of the browser's scene page; null when there is no browser.</summary>
        public IRenderer ExecuteTool(Browser browser)
        {
            return browser == null ? null : new SceneGraphRenderer(browser);
        }
    }
}
