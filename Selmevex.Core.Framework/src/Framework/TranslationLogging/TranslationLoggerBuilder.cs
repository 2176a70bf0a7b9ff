using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Logging;

namespace Selmevex.Core.Framework.TranslationLogging
{
    /// <summary>
    /// Collects the outputs of a translation's logger, each with the lowest level it takes: the
    /// console, the action's import/export report, a debug file and the application log.
    /// </summary>
    public class TranslationLoggerBuilder
    {
        private readonly List<TranslationLogger.Output> outputs = new List<TranslationLogger.Output>();

        public TranslationLoggerBuilder Console(LogLevel minimumLevel)
        {
            outputs.Add(new TranslationLogger.Output(minimumLevel, System.Console.WriteLine));
            return this;
        }

        /// <summary>
        /// Adds each message as a line of the report's log.
        /// </summary>
        public TranslationLoggerBuilder Report(LogLevel minimumLevel, ImportExportReport report)
        {
            outputs.Add(new TranslationLogger.Output(minimumLevel, report.AddLogLine));
            return this;
        }

        /// <summary>
        /// Writes to the file, after what it holds when append is set; the logger closes it when
        /// disposed.
        /// </summary>
        public TranslationLoggerBuilder File(LogLevel minimumLevel, string fileName, bool append)
        {
            var writer = new StreamWriter(fileName, append) { AutoFlush = true };
            outputs.Add(new TranslationLogger.Output(minimumLevel, writer.WriteLine, writer.Dispose));
            return this;
        }

        /// <summary>
        /// Passes messages on to the application log (LoggingDocument).
        /// </summary>
        public TranslationLoggerBuilder LoggingDocument(LogLevel minimumLevel)
        {
            outputs.Add(new TranslationLogger.Output(minimumLevel,
                line => Logging.Documents.LoggingDocument.Instance.Log(LoggingLevel.Info, "translation", line)));
            return this;
        }

        public TranslationLogger Build()
        {
            return new TranslationLogger(outputs);
        }
    }
}
