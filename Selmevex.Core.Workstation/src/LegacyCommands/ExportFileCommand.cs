/*
 * Exports the current CAD product to a file and, on success, adds the export's arguments to the
 * recipe. DoCommand flushes cached documents when caching is active, then hands the export to the
 * import/export helpers and converts their result into command output. HandleErrors turns that
 * output into an error or warning dialog, and PerformPostExecute records the arguments and marks
 * the project unsaved. The default export directory lives on the args builder rather than on the
 * command.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Manager;
using System.Diagnostics;
using System.Globalization;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class ExportFileCommand : FileImporterExporter
    {
        public override string CommandName => "ExportFile";

        public ExportFileCommand() : base("Export File...", "Exports a file and adds the export to the recipe.", new ExportCommandArgsBuilder(false, false))
        {
        }

        [CoreCommandParameter("DefaultExportDirectory", "DefaultExportDirectory")]
        public string DefaultExportDirectoryParameter
        {
            get
            {
                // The directory is stored on the builder, so any other builder type reads as an
                // empty string and ignores assignments.
                if (this.ImportExportCommandArgsBuilder is ImportExportCommandArgsBuilder builder)
                    return builder.DefaultDirectoryLocation;

                return "";
            }
            set
            {
                if (this.ImportExportCommandArgsBuilder is ImportExportCommandArgsBuilder builder)
                    builder.DefaultDirectoryLocation = value;
            }
        }

        protected override void HandleErrors(IUserInputService userInputService, string fileName, ICommandOutputArgs executeStatus)
        {
            string message = executeStatus.ErrorMessage;
            // A failure without a message still gets the text "Export Error". A successful export
            // that carries a message is shown under the caption "Export Warning".
            if (string.IsNullOrEmpty(message) && !executeStatus.Success)
            {
                message = "Export Error";
                if (Debugger.IsAttached)
                    Debugger.Break();
            }
            if (!string.IsNullOrEmpty(message))
                userInputService.ShowErrorMessage(message, executeStatus.Success ? "Export Warning" : "Export Error");
        }

        protected override void EvaluateCanExecute()
        {
            // Export needs a recipe to record into and a CAD product that holds data.
            CanExecute = recipe != null && CadProduct != null && CadProduct.HasAnyData;
        }

        protected override ICommandOutputArgs DoCommand(IImportExportCmdArgs args, ProgressTracker progressTracker)
        {
            progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, "Exporting file '{0}'...", args.Filename));

            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.NONE)
            {
                // A failed flush is only logged, and the export still runs.
                if (!CoreCacheManager.Instance.FlushCacheDocuments())
                    LoggingDocument.Instance.Log(LoggingLevel.ERROR, "error", "Error flushing cache documents in export command");
            }

            IOutputArgs outputArgs = GetImportExportHelpers().ExportFile(args, progressTracker, out _);

            return new CoreCommandOutputArgs
            {
                Success = outputArgs.Success,
                ErrorMessage = outputArgs.ErrorMessage
            };
        }

        protected override void PerformPostExecute(ICommandOutputArgs executeStatus, IImportExportCmdArgs args)
        {
            // Failed exports leave both the recipe and the saved flag untouched.
            if (executeStatus.Success)
            {
                recipe.AddCommandArg(args);
                IsProjectSaved = false;
            }
        }
    }
}
