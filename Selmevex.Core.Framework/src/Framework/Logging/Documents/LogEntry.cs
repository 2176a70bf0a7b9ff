using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Logging.Documents
{
    /// <summary>
    /// One entry of the application log as the database keeps it; RunId is empty for entries of no
    /// run.
    /// </summary>
    [Serializable]
    public class LogEntry : CoreDatabaseDocument
    {
        public override Guid Id { get; set; } = Guid.NewGuid();

        public Guid RunId { get; set; }

        /// <summary>
        /// When the entry was made (UTC).
        /// </summary>
        public DateTime Time { get; set; }

        public LoggingLevel Level { get; set; }

        /// <summary>
        /// The application that logged it (LoggingApplicationType's name).
        /// </summary>
        public string Application { get; set; }

        public string MachineName { get; set; }

        public string Topic { get; set; }

        public string Message { get; set; }
    }
}
