using System;
using System.Diagnostics;
using System.IO;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// The main window's server menu, which hands the automation database and services to the
    /// configuration tool, and its developer shortcuts.
    /// </summary>
    public partial class MainWindow
    {
        private void ShowSqlBroker()
        {
            StartConfigurationTool("SQL Broker");
        }

        private void ShowSqlDataStore()
        {
            StartConfigurationTool("SQL Data Store");
        }

        private void ShowStopSqlServices()
        {
            StartConfigurationTool("Stop SQL Services");
        }

        private void ShowReregisterServices()
        {
            StartConfigurationTool("Re-register Services");
        }

        /// <summary>
        /// Starts the configuration tool (acsconfig.exe beside the program), which sets up the
        /// automation database and its services; a failed start is shown to the user.
        /// </summary>
        private void StartConfigurationTool(string task)
        {
            string tool = Path.Combine(CoreFileUtility.GetRootPath(), "acsconfig.exe");
            try
            {
                Process.Start(tool);
            }
            catch (Exception ex)
            {
                LoggingDocument.Instance.Log(LoggingLevel.Error, "error", task + ": " + ex.Message);
                UserInputService.ShowErrorMessage("The configuration tool could not be started (" + tool + ").", task);
            }
        }

        // Developer shortcuts (registered only with a debugger attached): each logs that this
        // build has no developer action behind it.
        private void VisitAssemblyOperations() => LogDeveloperShortcut(nameof(VisitAssemblyOperations));

        private void UnleashBath() => LogDeveloperShortcut(nameof(UnleashBath));

        private void NuclearBath() => LogDeveloperShortcut(nameof(NuclearBath));

        private void TestCodeSections() => LogDeveloperShortcut(nameof(TestCodeSections));

        private void RunDebugShortcutG() => LogDeveloperShortcut(nameof(RunDebugShortcutG));

        private void RunDebugShortcutU() => LogDeveloperShortcut(nameof(RunDebugShortcutU));

        private void RunDebugShortcutW() => LogDeveloperShortcut(nameof(RunDebugShortcutW));

        private static void LogDeveloperShortcut(string name)
        {
            LoggingDocument.Instance.Log(LoggingLevel.Info, "info", "Developer shortcut " + name + " has no action in this build.");
        }
    }
}
