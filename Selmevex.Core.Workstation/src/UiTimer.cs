using System;
using System.Windows.Threading;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// A timer that ticks on the user interface thread, so what a tick drives (the 3D view, the view
    /// models) may be touched from its handlers. The dispatcher timer under it is made on the first
    /// start, on the thread that starts it.
    /// </summary>
    public class UiTimer
    {
        private readonly TimeSpan interval;
        private DispatcherTimer timer;

        /// <param name="intervalMilliseconds">The time between two ticks.</param>
        public UiTimer(int intervalMilliseconds)
        {
            interval = TimeSpan.FromMilliseconds(intervalMilliseconds);
        }

        /// <summary>Raised on the user interface thread every interval while the timer runs.</summary>
        public event EventHandler Tick;

        public void Start()
        {
            if (timer == null)
            {
                // Render priority, so a tick is handled before the frame it changes is drawn.
                timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = interval };
                timer.Tick += (sender, e) => Tick?.Invoke(this, EventArgs.Empty);
            }

            timer.Start();
        }

        public void Stop()
        {
            timer?.Stop();
        }
    }
}
