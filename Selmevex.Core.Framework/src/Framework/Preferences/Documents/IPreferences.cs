using System;
using Selmevex.Core.Framework.Logging;

namespace Selmevex.Core.Framework.Preferences.Documents
{
    /// <summary>
    /// The machine-wide preferences of the programs, read from their configuration file.
    /// </summary>
    public interface IPreferences
    {
        /// <summary>
        /// Log entries below this level are dropped.
        /// </summary>
        LoggingLevel LoggingLevel { get; }

        /// <summary>
        /// The folder log files are written to.
        /// </summary>
        string LogFolder { get; }
    }
}
