using System;
using System.Windows.Forms;

namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>
    /// The embedded browser that hosts the scene page: on screen in the render view's grid, or in
    /// a separate process for tests.
    /// </summary>
    public abstract class Browser
    {
        /// <summary>Where the browser runs.</summary>
        public enum Type
        {
            Current,
            OnScreen,
            OnScreenTest,
            ExternalProcess
        }

        protected Browser(Type browserType)
        {
            BrowserType = browserType;
        }

        /// <summary>Where this browser runs.</summary>
        public Type BrowserType { get; private set; }

        /// <summary>Sends a script to the scene page.</summary>
        public abstract void ExecuteScript(string script);

        /// <summary>Opens the browser's developer tools.</summary>
        public abstract void ShowDevTools();

        /// <summary>Turns a point of the page (CSS pixels) into a screen point.</summary>
        public abstract Tuple<int, int> GetScreenCoordinate(int x, int y, double devicePixelRatio);

        /// <summary>Shows the context menu at a point of the page.</summary>
        public void ShowContextMenu(ContextMenuStrip contextMenu, int x, int y)
        {
            if (contextMenu == null)
            {
                return;
            }

            var point = GetScreenCoordinate(x, y, 1.0);
            contextMenu.Show(new System.Drawing.Point(point.Item1, point.Item2));
        }
    }
}
