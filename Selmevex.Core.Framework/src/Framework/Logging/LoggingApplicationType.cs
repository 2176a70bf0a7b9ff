using System;

namespace Selmevex.Core.Framework.Logging
{
    /// <summary>
    /// The program that writes the log; it names the log file and the event log source.
    /// </summary>
    public enum LoggingApplicationType
    {
        SelmevexCore,
        Workstation,
        SolidWorksTranslator
    }
}
