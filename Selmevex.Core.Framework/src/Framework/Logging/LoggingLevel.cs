using System;

namespace Selmevex.Core.Framework.Logging
{
    /// <summary>
    /// Severity of a log entry, lowest first. The spellings used across the code base name the
    /// same few levels.
    /// </summary>
    public enum LoggingLevel
    {
        Verbose = 0,
        VERBOSE = Verbose,
        Tracing = Verbose,

        Info,
        INFO = Info,
        Information = Info,

        /// <summary>Results the user asked for (for example query result counts).</summary>
        OUTPUT,

        Warning,
        WARNING = Warning,

        Error,
        ERROR = Error,
        eError = Error,
        error = Error,

        Fatal,
        fatal = Fatal,
        Critical = Fatal
    }
}
