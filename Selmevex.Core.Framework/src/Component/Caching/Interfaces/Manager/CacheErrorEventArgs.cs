using System;
using System.Collections.Generic;

namespace Selmevex.Core.Component.Caching.Interfaces.Manager
{
    /// <summary>
    /// Raised by the cache manager when cached data cannot be written to or removed from its files.
    /// </summary>
    public class CacheErrorEventArgs : EventArgs
    {
        public CacheErrorEventArgs(Exception error)
        {
            Error = error;
        }

        /// <summary>
        /// What went wrong.
        /// </summary>
        public Exception Error { get; }
    }
}
