using System;
using System.Collections.Generic;
using System.Threading;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Server.Automation;

namespace Selmevex.Core.Server.Daemon
{
    /// <summary>
    /// The daemon's ipc://SelmevexCoreDaemon/CoreMessage: requests wait, oldest first, until the
    /// ProcessController has a free run slot, and are then started by a ProcessTool each.
    /// </summary>
    public class ProcessStarter : MarshalByRefObject, IRemoteProcessStart
    {
        private static readonly List<IToolInputArgs> waiting = new List<IToolInputArgs>();
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Slots free up when helper processes end, which the daemon is not told of: the queue is
        /// looked at every second.
        /// </summary>
        private static readonly Timer queueTimer = new Timer(_ => StartWaiting(), null, 1000, 1000);

        public void StartProcess(IToolInputArgs processArgs)
        {
            lock (syncRoot)
            {
                waiting.Add(processArgs);
            }
            StartWaiting();
        }

        public bool KillProcess(Guid runId)
        {
            lock (syncRoot)
            {
                int index = waiting.FindIndex(args => RunOf(args)?.Id == runId);
                if (index >= 0)
                {
                    waiting.RemoveAt(index);
                    return true;
                }

                IProcessTool tool = ProcessController.Instance.GetToolByRunGuid(runId);
                if (tool == null)
                {
                    return false;
                }
                tool.KillProcess();
                ProcessController.Instance.PerformProcessAction(ProcessAction.RemoveFromTheProcessViewer, tool);
                return true;
            }
        }

        /// <summary>
        /// Whether the licence server grants the automation server's licence.
        /// </summary>
        public bool IsLicensed()
        {
            return CoreLicenseManager.AreBitsEnabled(CoreLicenseManager.LicensingBits.EnterpriseLicense);
        }

        /// <summary>
        /// The one daemon object serves every caller for as long as the daemon runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        private static void StartWaiting()
        {
            lock (syncRoot)
            {
                while (waiting.Count > 0 && ProcessController.Instance.AvailableRunSlots > 0)
                {
                    IToolInputArgs args = waiting[0];
                    waiting.RemoveAt(0);
                    try
                    {
                        ProcessController.GetTool().ExecuteTool(args);
                    }
                    catch (Exception e)
                    {
                        LoggingDocument.Instance.Log(LoggingLevel.Error, "starting process", "The process could not be started: " + e);
                    }
                }
            }
        }

        /// <summary>
        /// The run a request is for: every helper program's arguments carry it as RunInformation.
        /// </summary>
        private static Run RunOf(IToolInputArgs args)
        {
            return args.GetType().GetProperty("RunInformation")?.GetValue(args) as Run;
        }
    }
}
