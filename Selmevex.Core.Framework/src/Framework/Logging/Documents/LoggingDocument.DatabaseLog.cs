using System;
using System.Diagnostics;
using System.IO;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Framework.Logging.Documents
{
    /// <summary>
    /// The log of runs: entries of a run also go to the database, as LogEntry documents written
    /// through the log entry format, once both are set.
    /// </summary>
    public partial class LoggingDocument
    {
        private IDatabaseConnector databaseConnector;
        private IFormat logEntryFormat;

        public void SetDatabaseConnector(IDatabaseConnector connector)
        {
            databaseConnector = connector;
        }

        public void SetLogEntryFormat(IFormat format)
        {
            logEntryFormat = format;
        }

        /// <summary>
        /// Logs an entry of the run. A failure to store it is traced, never thrown.
        /// </summary>
        public void Log(LoggingLevel level, Guid runId, string category, string message)
        {
            Log(level, category, runId == Guid.Empty ? message : runId + ": " + message);
            if (level < LoggingLevel || databaseConnector == null || logEntryFormat == null)
            {
                return;
            }

            var entry = new LogEntry
            {
                RunId = runId,
                Time = DateTime.UtcNow,
                Level = level,
                Application = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName),
                MachineName = Environment.MachineName,
                Topic = category,
                Message = message
            };
            try
            {
                logEntryFormat.SaveDocument(entry, databaseConnector, null);
            }
            catch (Exception e)
            {
                Trace.WriteLine("The log entry could not be stored: " + e.Message);
            }
        }
    }
}
