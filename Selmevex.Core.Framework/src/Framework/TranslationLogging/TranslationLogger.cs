/*
 * Sends each log message to a list of outputs, each with its own minimum level, building the text
 * line once for all of them. Disposing runs each output's close action and empties the list, so a
 * disposed logger reports nothing enabled and writes nowhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Selmevex.Core.Framework.TranslationLogging
{
    /// <summary>
    /// Sends each message to every output whose level it reaches, as "Level: message" (an
    /// exception's text follows on the next line). Made by <see cref="TranslationLoggerBuilder"/>.
    /// </summary>
    public class TranslationLogger : IDisposableLogger
    {
        private readonly List<Output> outputs;

        internal TranslationLogger(IEnumerable<Output> outputs)
        {
            // The builder's list is copied, so outputs added to the builder after Build do not
            // reach this logger.
            this.outputs = outputs.ToList();
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }
            // Without a formatter the state's ToString is used; a null state gives a null message,
            // which the concatenation below prints as empty.
            string message = formatter != null ? formatter(state, exception) : state?.ToString();
            // Example: LogLevel.Warning with message "disk full" gives "Warning: disk full"; an
            // exception adds a newline and the exception's ToString text.
            string line = logLevel + ": " + message + (exception != null ? Environment.NewLine + exception : string.Empty);
            foreach (Output output in outputs.Where(o => logLevel >= o.MinimumLevel))
            {
                output.Write(line);
            }
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // None is the highest LogLevel value, so without this check it would pass every
            // output's minimum.
            return logLevel != LogLevel.None && outputs.Any(o => logLevel >= o.MinimumLevel);
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are not kept; callers get null rather than a disposable.
            return null;
        }

        public void Dispose()
        {
            foreach (Output output in outputs)
            {
                // Outputs without a close action, such as the console and the report, are skipped.
                output.Close?.Invoke();
            }
            outputs.Clear();
        }

        /// <summary>
        /// Where messages of at least one level go.
        /// </summary>
        internal sealed class Output
        {
            public Output(LogLevel minimumLevel, Action<string> write, Action close = null)
            {
                MinimumLevel = minimumLevel;
                Write = write;
                Close = close;
            }

            public LogLevel MinimumLevel { get; }

            public Action<string> Write { get; }

            public Action Close { get; }
        }
    }
}
