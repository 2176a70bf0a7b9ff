using System;

namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>
    /// The browser of test runs: one shared instance whose page runs in another process, reached
    /// through TestBrowserExternalProcessManager. No such process is joined in this build, so the
    /// scripts go nowhere.
    /// </summary>
    public class BrowserExternalProcess : Browser
    {
        private static BrowserExternalProcess instance;

        private BrowserExternalProcess()
            : base(Type.ExternalProcess)
        {
        }

        /// <summary>The shared instance.</summary>
        public static BrowserExternalProcess Instance
        {
            get { return instance ?? (instance = new BrowserExternalProcess()); }
        }

        public override void ExecuteScript(string script)
        {
        }

        public override void ShowDevTools()
        {
        }

        public override Tuple<int, int> GetScreenCoordinate(int x, int y, double devicePixelRatio)
        {
            double ratio = devicePixelRatio > 0 ? devicePixelRatio : 1.0;
            return Tuple.Create((int)(x / ratio), (int)(y / ratio));
        }
    }
}
