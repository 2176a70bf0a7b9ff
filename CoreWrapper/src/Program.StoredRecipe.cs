/*
 * Runs a recipe that the automation server keeps in its database and reports the run back to the
 * daemon over .NET remoting. RunStoredRecipe checks the ids and the connection string, then hooks
 * a DaemonLogListener into the global Trace listeners so log entries reach the daemon under the
 * run id. It loads the recipe by its GUID, saves the XML to a temporary .cax file and hands that
 * to RunRecipeFile, which deletes the file afterwards. The listener is removed before the final
 * status is sent, and the exit code picks that status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Component.Automation.Implementation.Formats;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.RemotingSupport;

namespace Selmevex.Core.CoreWrapper
{
    /// <summary>
    /// The automation server's form: the recipe comes from the automation database, the log and
    /// the run's end go to the daemon (ipc://SelmevexCoreDaemon/ProcessMessage.rem) under the
    /// process id the daemon gave.
    /// </summary>
    public static partial class Program
    {
        public const string DaemonMessageUrl = "ipc://SelmevexCoreDaemon/ProcessMessage.rem";

        private static int RunStoredRecipe(Dictionary<string, string> options)
        {
            // Get returns an empty string for a missing option, so a missing id fails TryParse
            // instead of throwing.
            if (!Guid.TryParse(Get(options, "id"), out Guid processId) || !Guid.TryParse(Get(options, "runId"), out Guid runId)
                || !Guid.TryParse(Get(options, "caxId"), out Guid recipeId) || string.IsNullOrEmpty(Get(options, "dbconn")))
            {
                LoggingDocument.LogError(string.Format(CultureInfo.InvariantCulture,
                    "Run '{0}' of recipe '{1}': -id, -runId and -caxId take ids and -dbconn a connection string.", Get(options, "runId"), Get(options, "caxId")));
                return ExitBadArguments;
            }

            // GetObject only builds a proxy. An unreachable daemon shows up at the first
            // LogMessage or RunMessage call, and both of those calls are caught.
            var daemon = (IRemoteMessage)Activator.GetObject(typeof(IRemoteMessage), DaemonMessageUrl);
            var daemonLog = new DaemonLogListener(daemon, runId);
            Trace.Listeners.Add(daemonLog);
            // Starts as not-opened, so a missing recipe or an exception while reading it ends with
            // exit code 2.
            int exitCode = ExitRecipeNotOpened;
            string message;
            try
            {
                ConnectionManager.ConnectionString = Get(options, "dbconn");
                var connector = new CoreDatabaseConnector();
                var recipe = (Recipe)new CoreRecipeFormat().RetrieveDocument(new Hashtable { { FilterHashKeys.GUID, recipeId } }, connector);
                if (recipe == null)
                {
                    message = string.Format(CultureInfo.InvariantCulture, "Recipe '{0}' is not in the automation database.", recipeId);
                    LoggingDocument.LogError(message);
                }
                else
                {
                    // The "N" format gives 32 hex digits without hyphens, so every run of the same
                    // recipe uses the same temporary path.
                    string recipeFile = Path.Combine(Path.GetTempPath(), recipeId.ToString("N") + ".cax");
                    // Saved as the recipe's XML declaration says (the web API stores utf-16 recipes).
                    XDocument.Parse(recipe.Contents).Save(recipeFile);
                    // Passing true makes RunRecipeFile delete the temporary file after the run.
                    exitCode = RunRecipeFile(recipeFile, true, GetFlag(options, "deletecad"));
                    if (GetFlag(options, "deletecax"))
                    {
                        // Runs whatever exit code the recipe produced, but it is skipped when an
                        // exception occurs first.
                        CoreRecipeFormat.DeleteRecipe(recipeId, recipe.IsTemporary, connector);
                    }
                    message = exitCode == ExitSucceeded ? "The recipe ran without errors." : "The recipe failed.";
                }
            }
            catch (Exception e)
            {
                message = "The recipe could not be read: " + e.Message;
                LoggingDocument.LogError(message);
            }
            finally
            {
                // Removed in finally, so the listener never stays registered after an exception.
                Trace.Listeners.Remove(daemonLog);
            }

            // Exit code 0 maps to Finished and 3 (commands failed) to DidNotExecuteMacro. Any
            // other code, such as 2 for a recipe that was not opened, maps to FinishedWithError.
            ProcessStatusMessage status = exitCode == ExitSucceeded ? ProcessStatusMessage.Finished
                : exitCode == ExitRecipeFailed ? ProcessStatusMessage.DidNotExecuteMacro
                : ProcessStatusMessage.FinishedWithError;
            try
            {
                daemon.RunMessage(processId, status, message);
            }
            catch (Exception e)
            {
                // A failed report only goes to standard error and leaves the exit code unchanged.
                Console.Error.WriteLine("The daemon could not be told the run's end: " + e.Message);
            }
            return exitCode;
        }

        /// <summary>
        /// Sends each log line ("time [Level] category: message") to the daemon as an entry of
        /// the run's log.
        /// </summary>
        private sealed class DaemonLogListener : TraceListener
        {
            private readonly IRemoteMessage daemon;
            private readonly Guid runId;

            public DaemonLogListener(IRemoteMessage daemon, Guid runId)
            {
                this.daemon = daemon;
                this.runId = runId;
            }

            public override void Write(string message)
            {
                // Each Write call is matched as a whole line, so a fragment that does not fit the
                // log-entry pattern is dropped.
                WriteLine(message);
            }

            public override void WriteLine(string message)
            {
                Match line = LogLine.Match(message ?? string.Empty);
                // Lines outside the pattern, or whose level name is not a LoggingLevel, are not
                // sent. For example, "t1 t2 [Warning] step: Saving" yields level Warning, category
                // "step" and message "Saving".
                if (!line.Success || !Enum.TryParse(line.Groups[1].Value, true, out LoggingLevel level))
                {
                    return;
                }
                try
                {
                    // Any exception is swallowed, so a lost daemon does not break tracing for the
                    // other listeners.
                    daemon.LogMessage(runId, level, line.Groups[2].Value, line.Groups[3].Value);
                }
                catch (Exception)
                {
                    // The log file keeps the line.
                }
            }
        }
    }
}
