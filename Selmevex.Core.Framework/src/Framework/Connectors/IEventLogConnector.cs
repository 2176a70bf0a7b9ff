using System;
using Selmevex.Core.Framework.Logging;

namespace Selmevex.Core.Framework.Connectors
{
    /// <summary>
    /// The system event log that the application log copies its errors to.
    /// </summary>
    public interface IEventLogConnector
    {
        /// <summary>
        /// Writes one entry under the given source. A log that cannot be written is skipped, never thrown.
        /// </summary>
        void WriteEntry(string source, LoggingLevel level, string message);
    }
}
