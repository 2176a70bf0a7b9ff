/*
 * Contracts between ProcessController and the tools it runs: IProcessTool starts, finds and stops
 * one external process and exposes its Run, and IProcessInformation reports a status change for
 * it.
 */
using System;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using System.Diagnostics;
using Selmevex.Core.Framework.Toolkits;

namespace Selmevex.Core.Server.Automation
{
	public interface IProcessInformation
	{
		IProcessTool ProcessTool { get; }
		ProcessStatusMessage Status { get; }
		string Message { get; }
	}

	public interface IProcessTool
	{
		void ExecuteTool(IToolInputArgs inArgs);
		void KillProcess();
		Run GetRun();
		Process GetProcess();
		void Close();
		IProcessInformation StartProcess();
		Guid Id { get; }
		bool ImportFinished { get; set; }
	}
}
