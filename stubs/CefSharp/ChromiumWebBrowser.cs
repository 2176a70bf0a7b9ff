// Stand-in for the embedded browser library's WPF control: a plain control that records the
// scripts sent to its page (no page runs here).
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    /// <summary>Stand-in: the browser control hosted in the render view's grid.</summary>
    public class ChromiumWebBrowser : ContentControl, IWebBrowser
    {
        private readonly List<string> executedScripts = new List<string>();

        public ChromiumWebBrowser()
        {
        }

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public IKeyboardHandler KeyboardHandler { get; set; }

        public IDragHandler DragHandler { get; set; }

        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        /// <summary>The page address.</summary>
        public string Address { get; set; }

        /// <summary>The scripts sent to the page, in order.</summary>
        public IList<string> ExecutedScripts
        {
            get { return executedScripts; }
        }

        /// <summary>Loads the address; the load ends at once (there is no page engine).</summary>
        public void Load(string address)
        {
            Address = address;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
        }

        /// <summary>Sends a script to the page without waiting for it.</summary>
        public void ExecuteScriptAsync(string script)
        {
            executedScripts.Add(script);
        }

        /// <summary>The browser behind the control.</summary>
        public IBrowser GetBrowser()
        {
            return new BrowserHost(this);
        }

        public void ShowDevTools()
        {
        }
    }
}
