using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>Shows, hides and focuses the workstation's docked windows by name.</summary>
    public interface ICoreWindowManager
    {
        void FocusWindow(string windowName);

        void HideWindow(string windowName);

        bool IsWindowHidden(string windowName);

        void ShowWindow(string windowName);

        event EventHandler<CoreWindowEventArgs> WindowChange;
    }
}
