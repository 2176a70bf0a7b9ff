using System;
using System.Diagnostics;
using System.IO;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Preferences.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Logging.Documents
{
    /// <summary>
    /// Where the program's log goes besides the trace: a log file (appended, one line an entry)
    /// and, for errors, the system event log under the program's name.
    /// </summary>
    public partial class LoggingDocument
    {
        private readonly object fileSync = new object();
        private IPreferences preferences;
        private LoggingApplicationType applicationType = LoggingApplicationType.SelmevexCore;
        private IEventLogConnector eventLogConnector;
        private IDataConnector fileLogConnector;

        /// <summary>
        /// Takes the logging level and the log folder from the preferences; set before the connectors.
        /// </summary>
        public void SetPreferences(IPreferences value)
        {
            preferences = value;
            if (value != null)
            {
                LoggingLevel = value.LoggingLevel;
            }
        }

        public void SetApplicationType(LoggingApplicationType type)
        {
            applicationType = type;
        }

        public void SetEventLogConnector(IEventLogConnector connector)
        {
            eventLogConnector = connector;
        }

        /// <summary>
        /// A connector without a file path logs to "&lt;application type&gt;.log" in the log folder.
        /// </summary>
        public void SetFileLogConnector(IDataConnector connector)
        {
            if (connector != null && string.IsNullOrEmpty(connector.FilePath))
            {
                string folder = preferences?.LogFolder ?? ApplicationInfo.GetSelmevexCoreTempDirectoryPath();
                connector.FilePath = Path.Combine(folder, applicationType + ".log");
            }
            fileLogConnector = connector;
        }

        /// <summary>
        /// Appends the formatted entry to the log file and sends errors to the event log. A log
        /// that cannot be written is traced, never thrown.
        /// </summary>
        private void WriteToConnectors(LoggingLevel level, string line)
        {
            string path = fileLogConnector?.FilePath;
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    lock (fileSync)
                    {
                        File.AppendAllText(path, line + Environment.NewLine);
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("The log file could not be written: " + e.Message);
                }
            }
            if (level >= LoggingLevel.Error)
            {
                eventLogConnector?.WriteEntry(applicationType.ToString(), level, line);
            }
        }
    }
}
