using System;
using Microsoft.Extensions.Logging;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// A logging scope that lasts until disposed: log lines written meanwhile carry the message.
    /// </summary>
    public class LogScope : IDisposable
    {
        private readonly IDisposable disposableScope;

        public LogScope(ILogger logger, string message)
        {
            // BeginScope may return null for some loggers; Dispose tolerates that.
            disposableScope = logger?.BeginScope(message);
        }

        public void Dispose()
        {
            disposableScope?.Dispose();
        }
    }
}
