// Stand-in for the embedded browser library's core types (handlers, settings, script binding).
using System;

namespace CefSharp
{
    /// <summary>Stand-in: receives the keys pressed in the browser.</summary>
    public interface IKeyboardHandler
    {
        /// <summary>Called before the page sees the key; true when the handler took it.</summary>
        bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);

        /// <summary>Called after the page had the key; true when the handler took it.</summary>
        bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
    }

    /// <summary>Stand-in: receives what is dragged onto the browser.</summary>
    public interface IDragHandler
    {
    }

    /// <summary>Stand-in: the page's loading state.</summary>
    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; private set; }
    }

    /// <summary>Stand-in: process-wide browser settings.</summary>
    public static class CefSharpSettings
    {
        public static bool WcfEnabled { get; set; }
    }

    /// <summary>Stand-in: how a bound object's members are converted.</summary>
    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }

    /// <summary>Stand-in: settings of the script object repository.</summary>
    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    /// <summary>Stand-in: the objects the page's script can call, by name; there is no page to call them.</summary>
    public class JavascriptObjectRepository
    {
        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

        public void Register(string name, object objectToBind, bool isAsync, BindingOptions options)
        {
        }
    }
}
