// Stand-in for the embedded browser library's keyboard and browser-host types: the members the
// workstation's main window implements and calls.
using System;

namespace CefSharp
{
    /// <summary>Stand-in: the kind of a key event.</summary>
    public enum KeyType
    {
        RawKeyDown
    }

    /// <summary>Stand-in: the modifier keys held during a key event.</summary>
    [Flags]
    public enum CefEventFlags
    {
        None = 0,
        ShiftDown = 1 << 1,
        ControlDown = 1 << 2,
        AltDown = 1 << 3
    }

    /// <summary>Stand-in: a browser control.</summary>
    public interface IWebBrowser
    {
        IBrowser GetBrowser();
    }

    /// <summary>Stand-in: the browser behind a control.</summary>
    public interface IBrowser
    {
        void Reload(bool ignoreCache);
    }
}
