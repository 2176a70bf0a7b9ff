namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>
    /// Joins the render view of a test run to the external-process browser: when the test process
    /// connects on a port, the view takes the renderer's current browser.
    /// </summary>
    public static class TestBrowserExternalProcessManager
    {
        /// <summary>The port a test process connected on.</summary>
        public class BrowserExternalProcessPort
        {
            public BrowserExternalProcessPort(int port)
            {
                Port = port;
            }

            public int Port { get; private set; }
        }

        private static ITestBrowserExternalProcessRenderView renderView;

        public static void SetTestBrowserExternalProcessRenderView(ITestBrowserExternalProcessRenderView view)
        {
            renderView = view;
        }

        /// <summary>Called when a test process connects: the view replaces its browser.</summary>
        public static void Connected(BrowserExternalProcessPort port)
        {
            renderView?.BrowserExternalProcessReplaceInstance(port);
        }
    }
}
