using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Hands the import and export commands arguments made beforehand (from the command line)
    /// instead of asking the user for a file and options.
    /// </summary>
    public class NonInteractiveCommandArgsBuilder : IImportExportCommandArgsBuilder
    {
        /// <summary>The arguments the next command run takes.</summary>
        public IImportExportCmdArgs Args { get; set; }

        public FileDirection Direction => Args is ImportCmdArgs ? FileDirection.Import : FileDirection.Export;

        public IImportExportCmdArgs BuildNewCommandArgs(bool allow3DFormats, bool allowNon3DFormats)
        {
            return Args;
        }

        /// <summary>
        /// The arguments already hold their options (application settings, then the command
        /// line's), so nothing is reset here.
        /// </summary>
        public void SetDefaultOptions(IImportExportCmdArgs argsToModify)
        {
        }
    }
}
