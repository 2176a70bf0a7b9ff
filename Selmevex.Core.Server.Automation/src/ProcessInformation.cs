/*
 * Carries one status report about a process tool: the tool, its status and a text message, fixed
 * at construction and read back through IProcessInformation. ProcessController passes these to its
 * run-status update.
 */
using Selmevex.Core.Framework.RemotingSupport;

namespace Selmevex.Core.Server.Automation
{
	public class ProcessInformation : IProcessInformation
	{
		private readonly IProcessTool processTool;
		private readonly ProcessStatusMessage status;
		private readonly string message;

		public ProcessInformation(IProcessTool processTool, ProcessStatusMessage status, string message)
		{
			this.processTool = processTool;
			this.status = status;
			this.message = message;
		}

		public IProcessTool ProcessTool
		{
			get { return this.processTool; }
		}

		public ProcessStatusMessage Status
		{
			get { return this.status; }
		}

		public string Message
		{
			get { return this.message; }
		}
	}
}
