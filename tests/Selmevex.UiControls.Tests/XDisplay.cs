using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Selmevex.UiControls.Tests
{
    /// <summary>
    /// Windows Forms under Mono needs an X display even for controls that are never shown: where
    /// DISPLAY is unset, a virtual one (Xvfb) is started for the tests and stopped after them.
    /// </summary>
    public sealed class XDisplay : IDisposable
    {
        private readonly Process server;

        public XDisplay()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                return;
            }
            int number = 90;
            while (File.Exists("/tmp/.X11-unix/X" + number) || File.Exists("/tmp/.X" + number + "-lock"))
            {
                number++;
            }
            server = Process.Start(new ProcessStartInfo("Xvfb", ":" + number + " -screen 0 1280x1024x24 -nolisten tcp") { UseShellExecute = false });
            for (int wait = 0; wait < 100 && !File.Exists("/tmp/.X11-unix/X" + number); wait++)
            {
                Thread.Sleep(50);
            }
            Environment.SetEnvironmentVariable("DISPLAY", ":" + number);
        }

        public void Dispose()
        {
            if (server != null && !server.HasExited)
            {
                server.Kill();
                server.WaitForExit();
            }
        }
    }

    [CollectionDefinition("X display")]
    public class XDisplayCollection : ICollectionFixture<XDisplay>
    {
    }
}
