using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using System.CodeDom.Compiler;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Builds command args for Import commands
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class ImportCommandArgsBuilder : ImportExportCommandArgsBuilder
    {
        public ImportCommandArgsBuilder() : base(false, false) { }

        protected override IImportExportCmdArgs CreateFreshArgs()
        {
            return new ImportCmdArgs("ImportCmd");
        }

        #region Properties
        public override FileDirection Direction => FileDirection.Import;
        #endregion

        protected override void AddOptionsFromPreferences(ICadFileFormat format, IImportExportCmdArgs args)
        {
            format.SetImportOptionsFromApplicationSettings(args, format.ImportPreferences);
        }
    }
}
