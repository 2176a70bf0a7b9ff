/*
 * Launches one external helper executable per ProcessTool instance and tracks it by
 * operating-system process id. ExecuteTool hands the tool to ProcessController, which calls
 * StartProcess under its lock. StartProcess builds a command line from the argument type, starts
 * the process as the interactive user or the current account, and returns a status report. The
 * controller later uses GetRun, GetProcess and Close, keyed by the tool's Guid Id.
 */
using System;
using Selmevex.Core.Framework.RemotingSupport;
using System.Diagnostics;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Toolkits;
using System.Globalization;
using System.Text;

namespace Selmevex.Core.Server.Automation
{
	public enum ProcessToolStatus
	{
		Queued,
		NotStarted,
		Working,
		Finished
	}

	public class ProcessTool : IProcessTool
	{
		/// <summary>
		/// Operating-system id of the child; -1 means nothing has started, which StartProcess uses
		/// to refuse a second launch.
		/// </summary>
		private int processId = -1;

		/// <summary>
		/// New per instance; sent to the child as -id and used as the controller's key for this
		/// tool.
		/// </summary>
		private readonly Guid id = Guid.NewGuid();

		private IToolInputArgs inputArgs;

        /// <summary>
        /// Set by ExecuteTool, so an instance launches at most once.
        /// </summary>
        private bool used = false;

		#region Public Methods
        public void ExecuteTool(IToolInputArgs inArgs)
        {
            if (used)
            {
                throw new Exception("This ProcessTool instance has already been used to spawn a process.  Please create a new instance to spawn a new process");
            }
            this.used = true;
            inputArgs = inArgs;
			// The controller records the run status and caches this tool only if the start did not
			// report FinishedWithError.
			ProcessController.Instance.PerformProcessAction(ProcessAction.StartProcess, this);
		}

		public IProcessInformation StartProcess()
		{
			IProcessInformation processInformation = null;
			if (processId != -1)
			{
				// already spawned a process
				return null;
			}

			try
			{
				string strargs = null;
                string path = inputArgs.AutomationProcessPath;

				// Any other value leaves strargs null, so nothing is launched and null is
				// returned.
				switch (inputArgs.ProcessToExecute)
				{
					case EProcessToExecute.CoreWrapper:
						{
                            var wrInput = inputArgs as CoreWrapperArgs;

                            // GetRun casts to CoreWrapperArgs, so args of another type throw and
                            // end in the catch below; a null run launches nothing.
                            Run run = GetRun();
							if (run != null)
							{
								// In the argument line below, booleans are formatted invariantly,
								// e.g. " -deletecax True", and the connection string is escaped
								// because it sits inside quotes.
								LoggingDocument.Instance.Log(LoggingLevel.Tracing, "starting process", string.Format(CultureInfo.InvariantCulture, "going to start a process {0} {1} {2}", path, run.RecipeId, run.Id));
							
								//based on launched executable's arg parser code, name-value params can come in sequence
								//command -name1 value1 -name2 value2 -name3 stickyvalue3
                                strargs = string.Format(" -id {0} -runId {1} -caxId {2} -deletecax {3} -deletecad {4} -dbconn \"{5}\"",
									this.id.ToString(), run.Id, run.RecipeId, run.DeleteAutomationFileAfterRun.ToString(CultureInfo.InvariantCulture), run.DeleteCadFileAfterRun.ToString(CultureInfo.InvariantCulture), QuotedArgumentContent(wrInput.DBConnectionString));
							}
						}
						break;
					case EProcessToExecute.PdfProcess:
						{
							// The operation is chosen by the concrete args type, tried as
							// disassemble, assemble, getcomments, then getfields; other Pdf args
							// types leave strargs null.
							LoggingDocument.Instance.Log(LoggingLevel.Tracing, "starting process", string.Format(CultureInfo.InvariantCulture, "going to start a process {0}", path));
                            var input = inputArgs;
                            var disassemble = inputArgs as DisassemblePdfArgs;
							if (disassemble != null)
							{
								strargs = string.Format(" -id {0} -op disassemble -file \"{1}\" -delete {2} -folder \"{3}\"",
									this.id.ToString(), QuotedArgumentContent(disassemble.PdfFileLocation), disassemble.DeleteAttachments.ToString(CultureInfo.InvariantCulture),
									QuotedArgumentContent(disassemble.FolderLocation));
							}
							else
							{
                                var assemble = input as AssemblePdfArgs;
								if (assemble != null)
								{
                                    strargs = string.Format(" -id {0} -op assemble -file \"{1}\" -attachments \"{2}\"", this.id.ToString(), QuotedArgumentContent(assemble.PdfFileLocation),
										QuotedArgumentContent(assemble.Attachments));
								}
								else
								{
                                    // RunInformation must be set, since its RunMetaData is sent as
                                    // -metadata; a null run throws and is reported as
                                    // FinishedWithError.
                                    PdfGetCommentArgs getComment = input as PdfGetCommentArgs;
									if (getComment != null)
									{
										strargs = string.Format(" -id {0} -op getcomments -file \"{1}\" -csv \"{2}\" -metadata \"{3}\"", this.id.ToString(),
											QuotedArgumentContent(getComment.PdfFileLocation), QuotedArgumentContent(getComment.CsvLocation), QuotedArgumentContent(getComment.RunInformation.RunMetaData));
									}
									else
									{
                                        PdfGetFieldArgs getField = input as PdfGetFieldArgs;
										if (getField != null)
										{
											strargs = string.Format(" -id {0} -op getfields -file \"{1}\" -csv \"{2}\" -metadata \"{3}\"", this.id.ToString(),
												QuotedArgumentContent(getField.PdfFileLocation), QuotedArgumentContent(getField.CsvLocation), QuotedArgumentContent(getField.RunInformation.RunMetaData));
										}
									}
								}
							}
						}
						break;
				}

				if (!string.IsNullOrEmpty(strargs))
				{
					// Launch through the interactive user's session when one is logged in,
					// directly when not running as SYSTEM, otherwise report FinishedWithError
					// without launching.
					if (ProcessUtility.IsInteractiveUserLoggedIn())
					{
						processId = ProcessUtility.CreateProcessUsingInteractiveUserLogin(path, strargs);
					}
					else if (string.Compare(System.Environment.UserName, "SYSTEM", StringComparison.OrdinalIgnoreCase) != 0)
					{
						// Not running as SYSTEM account, just launch as we are already an interactive user
						Process process = new Process
						{
							StartInfo =
							{
								Arguments = strargs,
								UseShellExecute = false,
								CreateNoWindow = true,
								FileName = path
							}
						};
						process.Start();
						process.PriorityClass = ProcessPriorityClass.Normal;
						// Recording the id makes later StartProcess calls return null and lets
						// GetProcess and Close find the child.
						processId = process.Id;
					}
					else
					{
						// Running as SYSTEM and no interactive user logged in.
						return new ProcessInformation(this, ProcessStatusMessage.FinishedWithError, "Selmevex Core Daemon is running under SYSTEM account and no interactive user logged in at the console.");
					}

					processInformation = new ProcessInformation(this, ProcessStatusMessage.Working, "The process succesfully started");
				}
			}
			catch (Exception e)
			{
				// Any exception while building arguments or launching becomes a FinishedWithError
				// report carrying the exception text.
				processInformation = new ProcessInformation(this, ProcessStatusMessage.FinishedWithError, "Problem in ProcessTool starting process " + e);
			}
			return processInformation;
		}

		public void KillProcess()
		{
			Close();
		}

		// Escapes a value placed between double quotes on a command line so that it is read back as one argument
		private static string QuotedArgumentContent(object value)
		{
			// Null becomes empty text; empty text is returned unchanged.
			string text = Convert.ToString(value, CultureInfo.CurrentCulture);
			if (string.IsNullOrEmpty(text))
			{
				return text;
			}

			var sb = new StringBuilder();
			// Backslashes are only counted until the next character shows what they precede.
			int backslashes = 0;
			foreach (char c in text)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				if (c == '"')
				{
					// Before a quote each backslash is doubled and one more escapes the quote:
					// a\"b becomes a\\\"b.
					sb.Append('\\', backslashes * 2 + 1);
				}
				else
				{
					// Elsewhere backslashes stay literal, so C:\dir keeps one backslash.
					sb.Append('\\', backslashes);
				}
				sb.Append(c);
				backslashes = 0;
			}
			// Trailing backslashes are doubled so they do not escape the closing quote the caller
			// adds: C:\out\ becomes C:\out\\.
			sb.Append('\\', backslashes * 2);
			return sb.ToString();
		}

		public Run GetRun()
		{
			if (this.inputArgs.ProcessToExecute == EProcessToExecute.CoreWrapper)
			{
				return ((CoreWrapperArgs)this.inputArgs).RunInformation;
			}
			else if (this.inputArgs.ProcessToExecute == EProcessToExecute.PdfProcess)
			{
				var input = inputArgs;
                var pdfWaterMarkInput = input as PdfAddWaterMarkArgs;
                var pdfWaterMarkRemoveInput = input as PdfRemoveWaterMarkArgs;
                var disassemblePdfInput = input as DisassemblePdfArgs;
                var assemblePdfInput = input as AssemblePdfArgs;
                var pdfGetCommentInput = input as PdfGetCommentArgs;
                var pdfGetFieldInput = input as PdfGetFieldArgs;
				// First matching concrete type wins; a Pdf args object of an unlisted type yields
				// null.
				if (pdfWaterMarkInput != null)
				{
					return pdfWaterMarkInput.RunInformation;
				}
				else if (pdfWaterMarkRemoveInput != null)
				{
					return pdfWaterMarkRemoveInput.RunInformation;
				}
				else if (disassemblePdfInput != null)
				{
					return disassemblePdfInput.RunInformation;
				}
				else if (assemblePdfInput != null)
				{
					return assemblePdfInput.RunInformation;
				}
				else if (pdfGetCommentInput != null)
				{
					return pdfGetCommentInput.RunInformation;
				}
				else if (pdfGetFieldInput != null)
				{
					return pdfGetFieldInput.RunInformation;
				}
			}
			return null;
		}

		public Process GetProcess()
		{
			try
			{
				// GetProcessById throws when no process has that id, including -1 before launch;
				// that becomes null.
				return Process.GetProcessById(this.processId);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public void Close()
		{
			try
			{
				Process cprocess = GetProcess();
				// Only a running process is stopped, its child processes first; any failure is
				// ignored.
				if (cprocess != null && cprocess.HasExited == false)
				{
					ProcessUtility.KillChildProcessesIfRunning((uint)this.processId);

					cprocess.Kill();
				}
			}
			catch
			{
			}
		}
		#endregion

		#region public properties
		public Guid Id
		{
			get { return this.id; }
		}

		/// <summary>
		/// Set by the controller when a CF7ImportFinished message arrives.
		/// </summary>
		public bool ImportFinished { get; set; }
		#endregion
	}
}
