using System;
using System.Diagnostics;
using System.Globalization;

namespace Selmevex.Core.Framework.Logging.Documents
{
    /// <summary>
    /// The application log. Entries go to the trace listeners as
    /// "time [level] category: message".
    /// </summary>
    public class LoggingDocument
    {
        private static readonly LoggingDocument instance = new LoggingDocument();

        private LoggingDocument()
        {
        }

        public static LoggingDocument Instance
        {
            get { return instance; }
        }

        public static void LogError(string message)
        {
            Instance.Log(LoggingLevel.Error, "error", message);
        }

        public void Log(LoggingLevel level, string category, string message)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}: {3}",
                DateTime.Now, level, category, message));
        }
    }
}
