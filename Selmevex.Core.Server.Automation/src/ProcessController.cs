using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Component.Automation.Implementation.Formats;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using System.Diagnostics;

namespace Selmevex.Core.Server.Automation
{
	public class ProcessController
	{
		private static readonly Dictionary<Guid, IProcessTool> processIdToProcessToolMap = new Dictionary<Guid, IProcessTool>();
		private static readonly Dictionary<Guid, Guid> runIdToProcessToolIdMap = new Dictionary<Guid, Guid>();
		private static readonly object syncRoot = new object(); // Something to lock on

		private int _numCoreLicenses;

		private static void DebugPrint(string message)
		{
#if DEBUG
			System.Diagnostics.Debug.WriteLine("ProcessController: " + message);
#endif
		}

        // check to see if max core licenses env variable wants to limit
        // number of cores we can use
		public void RefreshMaxLicenses()
		{
			_numCoreLicenses = 1;
			try
			{
                string envCoresMax = Environment.GetEnvironmentVariable("AKPERF");
				int maxCoresWeCanUse = Int32.Parse(envCoresMax??"1");

                string envCoresMaxToUse = Environment.GetEnvironmentVariable("SELMEVEX_MAX_PROCESSES");
                int maxCoresToUse = Int32.Parse(envCoresMaxToUse ?? "0");

                _numCoreLicenses = (maxCoresToUse == 0 ? maxCoresWeCanUse :
					Math.Min(maxCoresWeCanUse, maxCoresToUse));
			}
			catch
			{
				DebugPrint("Exception thrown during ProcessController construction: ");
			}
			DebugPrint("number of core licenses computed: " + _numCoreLicenses.ToString());
		}

		ProcessController()
		{
			RefreshMaxLicenses();
		}

		public static ProcessController Instance { get; } = new ProcessController();

		private int ExeInstancesCount()
		{
			Process[] wProcessArray = ProcessUtility.GetProcessesByName("CoreWrapper");
			Process[] sProcessArray = ProcessUtility.GetProcessesByName("CoreServiceHelper");

			return wProcessArray.Length + sProcessArray.Length;
		}

		public int NumCoreLicenses {  get { return _numCoreLicenses; } }

		public int AvailableRunSlots
		{
			get
			{
				return NumCoreLicenses - ExeInstancesCount();
			}
		}
		/// <summary>
		/// Calls one Time and receives all messages from the remoting client
		/// </summary>
		/// <param name="processId">The id that identifies the originator of the message</param>
		/// <param name="topic">A typed topic</param>
		/// <param name="message">A message with a text information</param>
		public void IncomingMessage(Guid processId, ProcessStatusMessage topic, string message)
		{
			IProcessTool processTool = null;
			lock (syncRoot)
			{
				if (processIdToProcessToolMap.ContainsKey(processId))
				{
					processTool = processIdToProcessToolMap[processId];
				}
			}

			if (processTool == null)
			{
				return;
			}

			if (topic == ProcessStatusMessage.CF7ImportFinished)
			{
				processTool.ImportFinished = true;
				return;
			}

			UpdateRunInfo(new ProcessInformation(processTool, topic, message));

			if (topic == ProcessStatusMessage.Finished ||
					 topic == ProcessStatusMessage.DidNotExecuteMacro ||
					 topic == ProcessStatusMessage.FinishedWithWarning ||
					 topic == ProcessStatusMessage.NotStarted ||
					 topic == ProcessStatusMessage.FinishedWithError)
			{ // The process is finished or has closed
				Instance.PerformProcessAction(ProcessAction.RemoveFromTheProcessViewer, processTool);
			}
		}

		private static void AddProcessToolToLocalCache(IProcessTool processTool)
		{
			if (processTool != null)
			{
				if (!processIdToProcessToolMap.ContainsKey(processTool.Id))
				{
					processIdToProcessToolMap.Add(processTool.Id, processTool);
				}

				Selmevex.Core.Component.Automation.Implementation.Documents.Run runInfo = processTool.GetRun();
				if (runInfo != null)
				{
					if (!runIdToProcessToolIdMap.ContainsKey(runInfo.Id))
					{
						runIdToProcessToolIdMap.Add(runInfo.Id, processTool.Id);
					}
				}
            }
		}
		private static void RemoveProcessToolFromLocalCache(IProcessTool processTool)
		{
			if (processTool != null)
			{
				if (processIdToProcessToolMap.ContainsKey(processTool.Id))
				{
					processIdToProcessToolMap.Remove(processTool.Id);
				}
				Selmevex.Core.Component.Automation.Implementation.Documents.Run runInfo = processTool.GetRun();
				if (runInfo != null)
				{
					if (runIdToProcessToolIdMap.ContainsKey(runInfo.Id))
					{
						runIdToProcessToolIdMap.Remove(runInfo.Id);
					}
				}
			}
		}
		public IProcessTool GetToolByRunGuid(Guid runGuid)
		{
			lock (syncRoot)
			{
				if(runIdToProcessToolIdMap.ContainsKey(runGuid))
				{
					Guid toolMapId = runIdToProcessToolIdMap[runGuid];
					if (processIdToProcessToolMap.ContainsKey(toolMapId))
					{
						return processIdToProcessToolMap[toolMapId];
					}
				}
			}
			return null;
		}

		public static IProcessTool GetTool()
		{
			return new ProcessTool();
		}

		private static bool StartProcess(IProcessTool processTool)
		{
			bool startProcess;
			var processInformation = processTool.StartProcess();
			Instance.UpdateRunInfo(processInformation);
			startProcess = (processInformation.Status != ProcessStatusMessage.FinishedWithError);
			return startProcess;
		}

		public void PerformProcessAction(ProcessAction action, IProcessTool processTool)
		{
			lock (syncRoot)
			{
				if (action == ProcessAction.StartProcess)
				{

					if (StartProcess(processTool))
					{
						// Add ProcessTool to local pool
						AddProcessToolToLocalCache(processTool);
					}
				}

				// remove process from View
				if (action == ProcessAction.RemoveFromTheProcessViewer)
				{

					// remove process tool from local pool
					RemoveProcessToolFromLocalCache(processTool);
				}
			}
		}

		// Update information in run and ProcessInformation
		private void UpdateRunInfo(IProcessInformation processInformation)
		{
			if (processInformation == null)
			{
				LoggingDocument.Instance.Log(LoggingLevel.Error, "process communication", "The process information in ProcessController.ProcessCommunications was null");
				return;
			}

			IProcessTool processTool = processInformation.ProcessTool;
			if (processTool == null)
			{
				LoggingDocument.Instance.Log(LoggingLevel.Error, "process communication", "The process information in ProcessController.ProcessCommunications was null");
				return;
			}

			Selmevex.Core.Component.Automation.Implementation.Documents.Run runInProcess = processTool.GetRun();
			if (runInProcess != null)
			{
				IDataConnector connector = new CoreDatabaseConnector();
				CoreRunFormat format = new CoreRunFormat();
				Selmevex.Core.Component.Automation.Implementation.Documents.Run freshrun = (Selmevex.Core.Component.Automation.Implementation.Documents.Run)format.RetrieveDocument(new Hashtable { { FilterHashKeys.Id, runInProcess.Id } }, connector);
				if (freshrun != null)
				{
					// Write in Document DB information
					if (processInformation.Status == ProcessStatusMessage.Working)
					{
						freshrun.ServerName = System.Environment.MachineName;
						freshrun.RunStatus = "inprogress";
						freshrun.RunStart = DateTime.Now;
						freshrun.IsDirty = true;
					}
					else if (processInformation.Status == ProcessStatusMessage.FinishedWithError ||
							processInformation.Status == ProcessStatusMessage.NotStarted ||
							processInformation.Status == ProcessStatusMessage.DidNotExecuteMacro ||
							processInformation.Status == ProcessStatusMessage.FinishedWithWarning ||
							processInformation.Status == ProcessStatusMessage.Finished)
					{
						if(processInformation.Status == ProcessStatusMessage.FinishedWithError ||
						   processInformation.Status == ProcessStatusMessage.Finished)
						{
							try
							{
								LoggingDocument.Instance.Log(LoggingLevel.Tracing, runInProcess.Id, "process memory", "Process peak working set was:" + processTool.GetProcess().PeakWorkingSet64.ToString());
							}
							catch
							{
								// process is no longer running.  just skip this call
							}
						}

						freshrun.RunFinish = DateTime.Now;

						if (processInformation.Status == ProcessStatusMessage.FinishedWithError ||
							processInformation.Status == ProcessStatusMessage.NotStarted)
						{
							freshrun.RunStatus = "error";
							LoggingDocument.Instance.Log(LoggingLevel.Error, runInProcess.Id, "error processing run", processInformation.Message);

						}
						else if (processInformation.Status == ProcessStatusMessage.DidNotExecuteMacro)
						{
							freshrun.RunStatus = "finwitherr"; // Finished with error, but has a report ???
							LoggingDocument.Instance.Log(LoggingLevel.Error, runInProcess.Id, "completed with error", processInformation.Message);
						}
						else if (processInformation.Status == ProcessStatusMessage.FinishedWithWarning)
						{
							freshrun.RunStatus = "finwarn";
							LoggingDocument.Instance.Log(LoggingLevel.Warning, runInProcess.Id, "completed with warning", processInformation.Message);
						}
						else if (processInformation.Status == ProcessStatusMessage.Finished)
						{
							freshrun.RunStatus = "completed";
							LoggingDocument.Instance.Log(LoggingLevel.Information, runInProcess.Id, "Run completed successfully", "Run completed successfully");
						}

						freshrun.IsDirty = true;
					}

					format.SaveDocument(freshrun, connector, null);
				}
				else
				{
					LoggingDocument.Instance.Log(LoggingLevel.Error, "process communication", "The freshrun in ProcessController.ProcessCommunications started was null");
				}
			}
			else
			{
				if (processInformation.Status == ProcessStatusMessage.FinishedWithError ||
					processInformation.Status == ProcessStatusMessage.DidNotExecuteMacro ||
					processInformation.Status == ProcessStatusMessage.NotStarted)
				{
					LoggingDocument.Instance.Log(LoggingLevel.Error, "error", processInformation.Message);
				}

			}
		}
	}
}
