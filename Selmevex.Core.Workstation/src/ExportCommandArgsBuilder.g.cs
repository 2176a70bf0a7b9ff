using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Formats;
using System.CodeDom.Compiler;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Builds command args for Export commands
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class ExportCommandArgsBuilder : ImportExportCommandArgsBuilder
    {
        public ExportCommandArgsBuilder(bool isServerPublishing = false, bool showSettingsOnly = false) : base(isServerPublishing, showSettingsOnly) { }

        protected override IImportExportCmdArgs CreateFreshArgs()
        {
            return new ExportCmdArgs("ExportCmd");
        }

        #region Properties
        public override FileDirection Direction => FileDirection.Export;
        #endregion

        protected override void AddOptionsFromPreferences(ICadFileFormat format, IImportExportCmdArgs args)
        {
            format.SetExportOptionsFromApplicationSettings(args, format.ExportPreferences);
        }
    }
}
