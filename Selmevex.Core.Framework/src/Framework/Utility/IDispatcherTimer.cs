using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>A timer that ticks on the user interface thread.</summary>
    public interface IDispatcherTimer
    {
        TimeSpan Interval { get; set; }

        event EventHandler Tick;

        void Start();

        void Stop();
    }
}
