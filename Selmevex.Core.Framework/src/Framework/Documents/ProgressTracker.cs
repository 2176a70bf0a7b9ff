using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Reports the progress of a job made of a known number of items. An item can be split
    /// further through a subtracker. Status texts and progress changes bubble up to the
    /// outermost tracker.
    /// </summary>
    public class ProgressTracker
    {
        private readonly ProgressTracker parent;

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
        /// Starts a new set of items.
        /// </summary>
        public void Init(int itemCount)
        {
            OnChanged();
        }

        /// <summary>
        /// A tracker for the item being worked on now.
        /// </summary>
        public ProgressTracker CreateSubtracker()
        {
            return new ProgressTracker(this);
        }

        /// <summary>
        /// Counts one item as done.
        /// </summary>
        public void FinishedItem()
        {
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
