using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;

namespace Selmevex.Core.CoreWrapper
{
    /// <summary>
    /// The recipe runner. Started as <c>CoreWrapper -recipeFile F -logFile L</c> (the CAD add-in)
    /// or <c>CoreWrapper -id G -runId G -caxId G -deletecax B -deletecad B -dbconn "C"</c> (the
    /// automation server). Options are name-value pairs in any order. Exit code 0 means the recipe
    /// ran without errors.
    /// </summary>
    public static partial class Program
    {
        /// <summary>The recipe ran without errors.</summary>
        public const int ExitSucceeded = 0;

        /// <summary>The arguments name no recipe the runner can read.</summary>
        public const int ExitBadArguments = 1;

        /// <summary>The recipe could not be opened.</summary>
        public const int ExitRecipeNotOpened = 2;

        /// <summary>The recipe ran and one or more commands failed.</summary>
        public const int ExitRecipeFailed = 3;

        public static int Main(string[] args)
        {
            Dictionary<string, string> options = ParseArguments(args);
            options.TryGetValue("logFile", out string logFile);

            // The steps are told on standard output; the log file (read by the CAD add-in, which takes
            // any text in it besides the markers as a failure) holds the markers and the problems only.
            var consoleListener = new TextWriterTraceListener(Console.Out);
            Trace.Listeners.Add(consoleListener);
            TraceListener logListener = string.IsNullOrEmpty(logFile)
                ? null
                : new ProblemLogListener(new StreamWriter(logFile, false) { AutoFlush = true });
            if (logListener != null)
            {
                Trace.Listeners.Add(logListener);
            }

            try
            {
                LoggingDocument.Instance.LoggingLevel = LoggingLevel.Info;
                Trace.WriteLine("Started:");
                int exitCode = Run(options);
                Trace.WriteLine("Finished:");
                return exitCode;
            }
            finally
            {
                consoleListener.Flush();
                Trace.Listeners.Remove(consoleListener);
                if (logListener != null)
                {
                    Trace.Listeners.Remove(logListener);
                    logListener.Close();
                }
            }
        }

        /// <summary>
        /// Splits "-name value" pairs; names are case-insensitive and a name given twice keeps the
        /// last value. A name with no value following it is taken as "True".
        /// </summary>
        public static Dictionary<string, string> ParseArguments(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Length > 1 && args[i][0] == '-')
                {
                    bool hasValue = i + 1 < args.Length && !(args[i + 1].Length > 1 && args[i + 1][0] == '-');
                    options[args[i].Substring(1)] = hasValue ? args[++i] : bool.TrueString;
                }
            }
            return options;
        }

        private static int Run(Dictionary<string, string> options)
        {
            if (options.TryGetValue("recipeFile", out string recipeFile))
            {
                return RunRecipeFile(recipeFile, GetFlag(options, "deletecax"), GetFlag(options, "deletecad"));
            }

            if (options.ContainsKey("caxId") || options.ContainsKey("runId") || options.ContainsKey("dbconn"))
            {
                // Recipes stored by the automation server are read from its database, and the
                // run's status goes back to the server (Program.StoredRecipe.cs).
                return RunStoredRecipe(options);
            }

            LoggingDocument.LogError("No recipe given. Usage: CoreWrapper -recipeFile <recipe.cax> [-logFile <log>] [-deletecax <bool>] [-deletecad <bool>]"
                                     + " | -id <guid> -runId <guid> -caxId <guid> -deletecax <bool> -deletecad <bool> -dbconn \"<connection>\"");
            return ExitBadArguments;
        }

        /// <summary>
        /// Opens the recipe through the recipe format, runs it, and logs each step and each
        /// problem the commands report.
        /// </summary>
        private static int RunRecipeFile(string recipeFile, bool deleteRecipe, bool deleteCadFiles)
        {
            string fullPath = Path.GetFullPath(recipeFile);
            var progressTracker = new ProgressTracker();
            string errorMessage = "The file does not exist.";
            ICadScriptDocument recipe = null;
            try
            {
                if (File.Exists(fullPath))
                {
                    recipe = CadScriptDocument.OpenRecipeFile(fullPath, false, out errorMessage, progressTracker);
                }
            }
            catch (Exception e)
            {
                // The recipe readers throw on elements they need and do not find.
                errorMessage = e.Message;
            }
            if (recipe == null)
            {
                LoggingDocument.LogError(string.Format(CultureInfo.InvariantCulture, "Could not open recipe '{0}': {1}", fullPath, errorMessage));
                return ExitRecipeNotOpened;
            }

            Log("recipe", string.Format(CultureInfo.InvariantCulture, "Running '{0}': {1} command(s).", fullPath, recipe.CommandCount));
            string lastStatus = null;
            progressTracker.ProgressChanged += (sender, e) =>
            {
                if (progressTracker.Status != lastStatus && !string.IsNullOrEmpty(progressTracker.Status))
                {
                    lastStatus = progressTracker.Status;
                    Log("step", lastStatus);
                }
            };

            IScriptOutputArgs result = recipe.ExecuteScript(progressTracker, recipe);
            foreach (ICommandOutputArgs error in result.Errors)
            {
                LoggingLevel level = error.Success ? LoggingLevel.Warning : LoggingLevel.Error;
                foreach (CommandArgumentProblems problem in error.ProblemArguments)
                {
                    LoggingDocument.Instance.Log(level, problem.CommandName, problem.ToString());
                }
                if (error.ProblemArguments.Count == 0 && !string.IsNullOrEmpty(error.ErrorMessage))
                {
                    LoggingDocument.Instance.Log(level, "recipe", error.ErrorMessage);
                }
            }

            if (deleteCadFiles)
            {
                foreach (string cadFile in recipe.Imports.Select(import => import.Filename).Where(File.Exists))
                {
                    File.Delete(cadFile);
                }
            }
            if (deleteRecipe)
            {
                File.Delete(fullPath);
            }

            Log("recipe", result.Success ? "The recipe ran without errors." : "The recipe failed.");
            return result.Success ? ExitSucceeded : ExitRecipeFailed;
        }

        /// <summary>
        /// A log entry as LoggingDocument writes it: "time [Level] category: message".
        /// </summary>
        private static readonly Regex LogLine = new Regex(@"^\S+ \S+ \[(\w+)\] ([^:]*): (.*)$", RegexOptions.Singleline);

        /// <summary>
        /// Tells whether a trace line belongs in the log file: log entries from warnings up, and
        /// every other line (the markers and the problems traced outside the log).
        /// </summary>
        public static bool IsLogFileLine(string line)
        {
            Match entry = LogLine.Match(line ?? string.Empty);
            return !entry.Success || !Enum.TryParse(entry.Groups[1].Value, true, out LoggingLevel level) || level >= LoggingLevel.Warning;
        }

        /// <summary>
        /// The log file's listener: passes the lines <see cref="IsLogFileLine"/> takes, and traced
        /// events from warnings up.
        /// </summary>
        private sealed class ProblemLogListener : TextWriterTraceListener
        {
            public ProblemLogListener(TextWriter writer)
                : base(writer)
            {
            }

            public override void WriteLine(string message)
            {
                if (IsLogFileLine(message))
                {
                    base.WriteLine(message);
                }
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
            {
                if (eventType <= TraceEventType.Warning)
                {
                    base.TraceEvent(eventCache, source, eventType, id, message);
                }
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
            {
                if (eventType <= TraceEventType.Warning)
                {
                    base.TraceEvent(eventCache, source, eventType, id, format, args);
                }
            }
        }

        private static void Log(string category, string message)
        {
            LoggingDocument.Instance.Log(LoggingLevel.Info, category, message);
        }

        private static string Get(Dictionary<string, string> options, string name)
        {
            return options.TryGetValue(name, out string value) ? value : string.Empty;
        }

        private static bool GetFlag(Dictionary<string, string> options, string name)
        {
            return bool.TryParse(Get(options, name), out bool value) && value;
        }
    }
}
