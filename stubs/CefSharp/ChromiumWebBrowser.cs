// Stand-in for the embedded browser library's WPF control: a plain control with no page engine, so
// scripts sent to the page go nowhere.
using System;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    /// <summary>Stand-in: the browser control hosted in the render view's grid.</summary>
    public class ChromiumWebBrowser : ContentControl, IWebBrowser, IBrowser
    {
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public IKeyboardHandler KeyboardHandler { get; set; }

        public IDragHandler DragHandler { get; set; }

        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        /// <summary>Loads the page again; the load ends at once (there is no page engine).</summary>
        public void Reload(bool ignoreCache)
        {
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
        }

        /// <summary>Sends a script to the page without waiting for it; there is no page to run it.</summary>
        public void ExecuteScriptAsync(string script)
        {
        }

        /// <summary>The browser behind the control: the control itself.</summary>
        public IBrowser GetBrowser()
        {
            return this;
        }

        public void ShowDevTools()
        {
        }
    }
}
