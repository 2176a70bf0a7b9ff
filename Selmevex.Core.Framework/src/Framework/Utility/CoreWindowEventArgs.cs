using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>A docked window of the workstation was shown, hidden or moved.</summary>
    public class CoreWindowEventArgs : EventArgs
    {
        public CoreWindowEventArgs(string windowName)
        {
            WindowName = windowName;
        }

        public string WindowName { get; private set; }
    }
}
