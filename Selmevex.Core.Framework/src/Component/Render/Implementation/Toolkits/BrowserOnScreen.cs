using System;
using System.Windows;
using System.Windows.Controls;
using CefSharp.Wpf;

namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>
    /// The browser shown in the render view: a browser control added to the view's grid.
    /// </summary>
    public class BrowserOnScreen : Browser
    {
        /// <summary>The browser control.</summary>
        public readonly ChromiumWebBrowser browser;

        /// <summary>Creates the control and puts it into the grid (at the given row).</summary>
        public BrowserOnScreen(Grid gridControl, bool isTest, int gridRow)
            : base(isTest ? Type.OnScreenTest : Type.OnScreen)
        {
            browser = new ChromiumWebBrowser();
            if (gridControl != null)
            {
                Grid.SetRow(browser, gridRow);
                gridControl.Children.Add(browser);
            }
        }

        public override void ExecuteScript(string script)
        {
            browser.ExecuteScriptAsync(script);
        }

        public override void ShowDevTools()
        {
            browser.ShowDevTools();
        }

        public override Tuple<int, int> GetScreenCoordinate(int x, int y, double devicePixelRatio)
        {
            double ratio = devicePixelRatio > 0 ? devicePixelRatio : 1.0;
            var local = new Point(x / ratio, y / ratio);
            Point screen = PresentationSource.FromVisual(browser) != null ? browser.PointToScreen(local) : local;
            return Tuple.Create((int)screen.X, (int)screen.Y);
        }
    }
}
