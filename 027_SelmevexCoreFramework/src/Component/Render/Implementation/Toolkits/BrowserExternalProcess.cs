using System;
using System.Collections.Generic;

namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>
    /// The browser of test runs: one shared instance whose page runs in another process, reached
    /// through TestBrowserExternalProcessManager. Scripts are queued until that process takes them.
    /// </summary>
    public class BrowserExternalProcess : Browser
    {
        private static BrowserExternalProcess instance;
        private readonly Queue<string> pendingScripts = new Queue<string>();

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
            lock (pendingScripts)
            {
                pendingScripts.Enqueue(script);
            }
        }

        /// <summary>Takes the scripts sent since the last call.</summary>
        public List<string> TakePendingScripts()
        {
            lock (pendingScripts)
            {
                var scripts = new List<string>(pendingScripts);
                pendingScripts.Clear();
                return scripts;
            }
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
