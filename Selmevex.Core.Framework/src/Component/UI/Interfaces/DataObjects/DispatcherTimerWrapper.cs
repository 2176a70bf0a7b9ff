/*
 * Adapts a WPF DispatcherTimer to IDispatcherTimer by forwarding the interval, Tick subscriptions,
 * Start and Stop to one inner timer, so Tick handlers run on the dispatcher of the thread that
 * created this wrapper.
 */
using System;
using System.Windows.Threading;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>The user interface thread's dispatcher timer behind IDispatcherTimer.</summary>
    public class DispatcherTimerWrapper : IDispatcherTimer
    {
        private readonly DispatcherTimer timer = new DispatcherTimer();

        public TimeSpan Interval
        {
            get { return timer.Interval; }
            set { timer.Interval = value; }
        }

        public event EventHandler Tick
        {
            add { timer.Tick += value; }
            remove { timer.Tick -= value; }
        }

        public void Start()
        {
            timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
        }
    }
}
