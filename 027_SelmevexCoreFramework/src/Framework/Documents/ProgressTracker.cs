using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Reports the progress of a job made of a known number of items. An item can be split
    /// further through a subtracker, whose own progress counts as the part of the current item
    /// already done. Status texts and progress changes bubble up to the outermost tracker.
    /// </summary>
    public class ProgressTracker
    {
        private readonly ProgressTracker parent;
        private readonly object sync = new object();
        private int totalItems;
        private int finishedItems;
        private ProgressTracker activeSubtracker;

        public ProgressTracker()
        {
        }

        private ProgressTracker(ProgressTracker parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Raised on this tracker and every enclosing one whenever progress or status changes.
        /// </summary>
        public event EventHandler ProgressChanged;

        /// <summary>
        /// The latest status text set on this tracker or any of its subtrackers.
        /// </summary>
        public string Status { get; private set; } = string.Empty;

        /// <summary>
        /// Share of the job done, from 0 to 1. A tracker that was never initialised reports 0.
        /// </summary>
        public double Fraction
        {
            get
            {
                lock (sync)
                {
                    if (totalItems <= 0)
                    {
                        return 0.0;
                    }

                    double done = finishedItems + (activeSubtracker?.Fraction ?? 0.0);
                    return Math.Min(1.0, done / totalItems);
                }
            }
        }

        /// <summary>
        /// Starts counting a new set of items; earlier counts and subtrackers are dropped.
        /// </summary>
        public void Init(int itemCount)
        {
            lock (sync)
            {
                totalItems = Math.Max(0, itemCount);
                finishedItems = 0;
                activeSubtracker = null;
            }
            OnChanged();
        }

        /// <summary>
        /// A tracker for the item being worked on now; it replaces any earlier subtracker.
        /// </summary>
        public ProgressTracker CreateSubtracker()
        {
            var subtracker = new ProgressTracker(this);
            lock (sync)
            {
                activeSubtracker = subtracker;
            }
            return subtracker;
        }

        /// <summary>
        /// Counts one item as done; calls beyond the item count are ignored.
        /// </summary>
        public void FinishedItem()
        {
            lock (sync)
            {
                if (finishedItems < totalItems)
                {
                    finishedItems++;
                }
                activeSubtracker = null;
            }
            OnChanged();
        }

        public void SetStatus(string status)
        {
            for (var tracker = this; tracker != null; tracker = tracker.parent)
            {
                tracker.Status = status ?? string.Empty;
            }
            OnChanged();
        }

        private void OnChanged()
        {
            for (var tracker = this; tracker != null; tracker = tracker.parent)
            {
                tracker.ProgressChanged?.Invoke(tracker, EventArgs.Empty);
            }
        }
    }
}
