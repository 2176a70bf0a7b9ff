using System;
using Microsoft.Extensions.Logging;

namespace Selmevex.Core.Framework.TranslationLogging
{
    /// <summary>
    /// A logger that a translation owns for one read or write and disposes at its end, which
    /// closes the files it writes.
    /// </summary>
    public interface IDisposableLogger : ILogger, IDisposable
    {
    }
}
