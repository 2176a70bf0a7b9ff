using System;
using System.IO;
using System.Threading;

namespace Selmevex.Tests
{
    /// <summary>
    /// One test fixture's turn at the daemon's machine-wide endpoint (ipc://SelmevexCoreDaemon/...):
    /// an exclusive lock on a file in the temp folder, held until disposed (or the process ends), so
    /// test projects run at the same time take turns instead of killing each other's daemon.
    /// </summary>
    public sealed class DaemonTurn : IDisposable
    {
        private readonly FileStream file;

        /// <summary>
        /// Waits (at most <paramref name="timeout"/>) until no other fixture holds the turn, then takes it.
        /// </summary>
        public DaemonTurn(TimeSpan timeout)
        {
            string path = Path.Combine(Path.GetTempPath(), "SelmevexCoreDaemon.turn");
            file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            DateTime giveUp = DateTime.UtcNow + timeout;
            while (true)
            {
                try
                {
                    file.Lock(0, 1);
                    return;
                }
                catch (IOException) when (DateTime.UtcNow < giveUp)
                {
                    Thread.Sleep(500);
                }
                catch (IOException e)
                {
                    file.Dispose();
                    throw new TimeoutException("Another test run kept the daemon endpoint for " + timeout + ".", e);
                }
            }
        }

        /// <summary>
        /// Gives the turn back.
        /// </summary>
        public void Dispose()
        {
            file.Dispose();
        }
    }
}
