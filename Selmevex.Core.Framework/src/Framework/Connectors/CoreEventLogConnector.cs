using System;
using System.Diagnostics;
using Selmevex.Core.Framework.Logging;

namespace Selmevex.Core.Framework.Connectors
{
    /// <summary>
    /// Writes to the machine's Application event log.
    /// </summary>
    public class CoreEventLogConnector : IEventLogConnector
    {
        public void WriteEntry(string source, LoggingLevel level, string message)
        {
            EventLogEntryType type = level >= LoggingLevel.Error ? EventLogEntryType.Error
                : level == LoggingLevel.Warning ? EventLogEntryType.Warning
                : EventLogEntryType.Information;
            try
            {
                // Registering a new source needs administrator rights; without them the entry is dropped.
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }
                EventLog.WriteEntry(source, message, type);
            }
            catch (Exception e)
            {
                Trace.WriteLine("The event log could not be written: " + e.Message);
            }
        }
    }
}
