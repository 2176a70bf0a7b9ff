using System;

namespace Selmevex.Core.Framework.Utility.CustomEventArgs
{
    /// <summary>
    /// Sent after an occurrence was removed from the occurrence tree.
    /// </summary>
    [Serializable]
    public class RemoveOccurrenceEventArgs : EventArgs
    {
        public RemoveOccurrenceEventArgs(int occurrenceId, bool wasLazyLoaded)
        {
            OccurrenceId = occurrenceId;
            WasLazyLoaded = wasLazyLoaded;
        }

        public int OccurrenceId { get; }

        /// <summary>
        /// True when the occurrence was listed under its component.
        /// </summary>
        public bool WasLazyLoaded { get; }
    }
}
