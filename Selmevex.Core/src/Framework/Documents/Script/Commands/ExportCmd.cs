/*
 * Exports to one file per argument and gathers the results into a single output. Each argument
 * gets its own progress subtracker. The MBE web format goes through the static helper together
 * with the CAD document, and all other formats go through the instance helper. A failed export
 * marks the whole result failed but does not stop the loop, and each file's time is logged when
 * recipe profiling is on.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class ExportCmd : CadCommand
    {
        private readonly ImportExportFileHelpers importExportHelpers = new ImportExportFileHelpers();

        public ExportCmd() : base("Export", "Export", 0, 0)
        {
            CanExecute = true;
        }

        public override ICommandArgs CreateCommandArgs()
        {
            return new ExportCmdArgs(CommandName);
        }

        public override string CommandName => "ExportCmd";

        public override bool IncludeInMinimalRead
        {
            get
            {
                return true;
            }
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList,
            ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            var outputArgs = new CoreCommandOutputArgs { Success = true };

            // sw stays null unless profiling is enabled, and the null checks below then skip
            // timing and logging.
            Stopwatch sw = null;
            if (ApplicationInfo.IsRecipeProfilingEnabled)
            {
                sw = new Stopwatch();
            }

            var argArray = argsList.ToArray();
            // Progress is sized by all arguments, but only those implementing IImportExportCmdArgs
            // are exported and marked finished.
            progressTracker.Init(argArray.Length);
            foreach (var args in argArray.OfType<IImportExportCmdArgs>())
            {
                // Restart resets the stopwatch for each file, so each logged time covers only that
                // file's export.
                sw?.Restart();

                progressTracker.SetStatus($"Exporting '{args.Description}'...");

                IOutputArgs iOutputArgs;

                // special handling for mbe web, as it writesout both 2D and 3D
                var itemTracker = progressTracker.CreateSubtracker();
                string assy3DFile;
                if (args.SpecifiedFormatId == FormatIds.MBEWebFormat)
                {
                    iOutputArgs = ImportExportFileHelpers.ExportFile(CoreToolkitFactory.Instance.GetCadDocument(), args,
                        itemTracker, out assy3DFile);
                }
                else
                {
                    iOutputArgs = importExportHelpers.ExportFile(args, itemTracker, out assy3DFile);
                }

                if (!iOutputArgs.Success)
                {
                    outputArgs.Success = false;
                }

                // A problem is also recorded when the export succeeded but returned an error
                // message. It is classified as Error either way, while Success stays true in that
                // case.
                if (!iOutputArgs.Success || !string.IsNullOrEmpty(iOutputArgs.ErrorMessage))
                {
                    outputArgs.AddProblem(new CommandArgumentProblems(args.ActionId, CommandName,
                        args.Filename, ECommandErrorClassification.Error, iOutputArgs.ErrorMessage));
                } 
                
                if (sw != null)
                {
                    Log.Log(LoggingLevel.Info, "info", $"{args.Filename}:  export time={sw.Elapsed.TotalSeconds}s");
                }

                progressTracker.FinishedItem();
            }

            return outputArgs;
        }
    }
}
