using System;
using System.Diagnostics;
using System.Globalization;

namespace Selmevex.Core.Framework.Logging.Documents
{
    /// <summary>
    /// The application log. Entries go to the trace listeners as
    /// "time [level] category: message".
    /// </summary>
    public partial class LoggingDocument
    {
        private static readonly LoggingDocument instance = new LoggingDocument();

        private LoggingDocument()
        {
        }

        public static LoggingDocument Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Entries below this level are dropped.
        /// </summary>
        public LoggingLevel LoggingLevel { get; set; } = LoggingLevel.Verbose;

        public static void LogError(string message)
        {
            Instance.Log(LoggingLevel.Error, "error", message);
        }

        public void Log(LoggingLevel level, string category, string message)
        {
            if (level < LoggingLevel)
            {
                return;
            }

            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}: {3}",
                DateTime.Now, LevelName(level), category, message);
            Trace.WriteLine(line);
            WriteToConnectors(level, line);
        }

        /// <summary>
        /// One spelling per level; the enum has several names for each value.
        /// </summary>
        private static string LevelName(LoggingLevel level)
        {
            switch (level)
            {
                case LoggingLevel.Verbose: return "Verbose";
                case LoggingLevel.Info: return "Info";
                case LoggingLevel.OUTPUT: return "Output";
                case LoggingLevel.Warning: return "Warning";
                case LoggingLevel.Error: return "Error";
                case LoggingLevel.Fatal: return "Fatal";
                default: return level.ToString();
            }
        }
    }
}
