namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>A render view whose browser a test process can replace.</summary>
    public interface ITestBrowserExternalProcessRenderView
    {
        void BrowserExternalProcessReplaceInstance(TestBrowserExternalProcessManager.BrowserExternalProcessPort port);
    }
}
