using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// Plays the daemon's message endpoint (ipc://SelmevexCoreDaemon/ProcessMessage.rem) and keeps
    /// what the PDF helper sends to it.
    /// </summary>
    public sealed class DaemonRecorder : MarshalByRefObject, IRemoteMessage, IDisposable
    {
        private readonly DaemonTurn turn = new DaemonTurn(TimeSpan.FromMinutes(20));

        private readonly IpcChannel channel;

        private readonly List<Tuple<Guid, ProcessStatusMessage, string>> messages = new List<Tuple<Guid, ProcessStatusMessage, string>>();

        public DaemonRecorder()
        {
            IDictionary properties = new Hashtable { ["name"] = "pdf-tests-daemon", ["portName"] = "SelmevexCoreDaemon" };
            // The endpoint is the one machine-wide name; a daemon run elsewhere (another test
            // project) may hold it for a while.
            DateTime giveUp = DateTime.UtcNow.AddSeconds(90);
            while (true)
            {
                try
                {
                    channel = new IpcChannel(properties, null, null);
                    break;
                }
                catch (Exception) when (DateTime.UtcNow < giveUp)
                {
                    Thread.Sleep(500);
                }
            }
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(this, "ProcessMessage.rem");
        }

        public void RunMessage(Guid guid, ProcessStatusMessage topic, string message)
        {
            lock (messages)
            {
                messages.Add(Tuple.Create(guid, topic, message));
            }
        }

        /// <summary>
        /// The helper logs nothing through the daemon.
        /// </summary>
        public void LogMessage(Guid runId, LoggingLevel level, string topic, string message)
        {
        }

        /// <summary>
        /// The messages received since the last call, which forgets them.
        /// </summary>
        public List<Tuple<Guid, ProcessStatusMessage, string>> Take()
        {
            lock (messages)
            {
                var taken = new List<Tuple<Guid, ProcessStatusMessage, string>>(messages);
                messages.Clear();
                return taken;
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Dispose()
        {
            RemotingServices.Disconnect(this);
            ChannelServices.UnregisterChannel(channel);
            turn.Dispose();
        }
    }

    /// <summary>
    /// The PDF tests share the helper's static state, the daemon endpoint and the format factory,
    /// so they run one at a time.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class PdfCollection : ICollectionFixture<DaemonRecorder>
    {
        public const string Name = "pdf";
    }
}
